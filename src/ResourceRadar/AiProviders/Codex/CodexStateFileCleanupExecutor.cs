/*
 * Deletes the files of stale state groups that the planner marks as cleanup candidates, then
 * reports what changed. It inspects the root once, returns at once if nothing is reclaimable, and
 * otherwise deletes each candidate group's files. It then inspects again with the same clock and
 * grace period, so that before and after can be compared. A file that fails to delete is recorded
 * and the run goes on, so one locked file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexStateFileCleanupExecutor
{
	internal static CodexStateFileCleanupResult Cleanup(string codexRootPath, DateTime nowUtc, TimeSpan? recentWriteGracePeriod = null)
	{
		CodexStateFileCleanupReport reportBeforeCleanup = CodexStateFileCleanupPlanner.Inspect(codexRootPath, nowUtc, recentWriteGracePeriod);
		if (!reportBeforeCleanup.HasCleanupCandidates)
		{
			// Nothing was touched, so the first report serves as both the before and the after
			// report.
			return new CodexStateFileCleanupResult(reportBeforeCleanup, reportBeforeCleanup, 0, 0, 0, 0L, Array.Empty<string>());
		}
		List<string> failedPaths = [];
		var deletedFileCount = 0;
		long deletedBytes = 0;
		int deletedGroupCount;
		foreach (CodexStateFileCleanupGroup group in reportBeforeCleanup.Groups)
		{
			if (!group.IsCleanupCandidate)
			{
				continue;
			}
			foreach (string path in OrderGroupFilePathsForDeletion(group.FilePaths))
			{
				// A file that vanished since the inspection is skipped, and it is counted neither
				// as deleted nor as failed.
				if (!File.Exists(path))
				{
					continue;
				}
				try
				{
					long fileLength = 0L;
					// Reading the size is best effort: if it throws, the file is still deleted and
					// counted with zero bytes.
					try
					{
						fileLength = new FileInfo(path).Length;
					}
					catch
					{
					}
					File.Delete(path);
					deletedFileCount++;
					deletedBytes += fileLength;
				}
				catch
				{
					failedPaths.Add(path);
				}
			}
		}
		CodexStateFileCleanupReport reportAfterCleanup = CodexStateFileCleanupPlanner.Inspect(codexRootPath, nowUtc, recentWriteGracePeriod);
		// A group counts as deleted only when no group with the same name appears in the second
		// inspection; one leftover file, such as an undeletable -shm, keeps the group alive.
		deletedGroupCount = reportBeforeCleanup.Groups.Count((group) => group.IsCleanupCandidate && !reportAfterCleanup.Groups.Any((remaining) => string.Equals(remaining.GroupName, group.GroupName, StringComparison.OrdinalIgnoreCase)));
		return new CodexStateFileCleanupResult(reportBeforeCleanup, reportAfterCleanup, deletedGroupCount, deletedFileCount, failedPaths.Count, deletedBytes, failedPaths.ToArray());
	}

	private static IEnumerable<string> OrderGroupFilePathsForDeletion(IReadOnlyList<string> filePaths)

		=> filePaths
			.OrderBy(path => GetDeletionOrder(path))
			.ThenBy(path => path, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Ranks -wal files 0, -shm files 1 and anything else 2, so state_a.sqlite-wal, then
	/// state_a.sqlite-shm, then state_a.sqlite are deleted in that order; the ordinal-ignore-case
	/// path breaks ties.
	/// </summary>
	private static int GetDeletionOrder(string path)
	{
		if (path.EndsWith(".sqlite-wal", StringComparison.OrdinalIgnoreCase))
		{
			return 0;
		}
		if (path.EndsWith(".sqlite-shm", StringComparison.OrdinalIgnoreCase))
		{
			return 1;
		}
		return 2;
	}
}
