/*
 * Finds SQLite state files named state_<id>.sqlite, with an optional -wal or -shm suffix, in the
 * top level of a root directory, and groups them by id ignoring case. Groups are sorted newest
 * write first. The first group is the active one and is never a candidate. Any other group becomes
 * a candidate when its newest write is older than now minus the grace period, which is 12 hours by
 * default. A missing root, a listing error and a root with no matches each give an empty report
 * with its own status. File listing can be swapped in through a delegate, and it defaults to
 * Directory.EnumerateFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ResourceRadar.AiProviders.Codex;

internal static class CodexStateFileCleanupPlanner
{
	/// <summary>
	/// The id cannot contain dots and the suffix may only be -wal or -shm, so names the broader
	/// search glob also returns, such as state_x.sqlite.bak or state_a.b.sqlite, are dropped here.
	/// </summary>
	private static readonly Regex StateFilePattern = new(
		"^state_(?<id>[^.]+)\\.sqlite(?<suffix>-wal|-shm)?$",
		RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

	internal static TimeSpan DefaultRecentWriteGracePeriod { get; } = TimeSpan.FromHours(12);

	internal static CodexStateFileCleanupReport Inspect(string codexRootPath, DateTime nowUtc, TimeSpan? recentWriteGracePeriod = null, Func<string, string, SearchOption, IEnumerable<string>>? enumerateFiles = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(codexRootPath);

		if (!Directory.Exists(codexRootPath))
		{
			return new CodexStateFileCleanupReport(
				CodexRootPath: codexRootPath,
				ActiveGroupName: null,
				ReclaimableBytes: 0,
				Groups: [],
				InspectionStatus: CodexStateFileCleanupInspectionStatus.CodexRootMissing);
		}

		var groupsById = new Dictionary<string, MutableGroup>(StringComparer.OrdinalIgnoreCase);
		Func<string, string, SearchOption, IEnumerable<string>> enumerate = enumerateFiles ?? Directory.EnumerateFiles;
		try
		{
			// Errors thrown while listing, or while MutableGroup.Add reads file info, are caught
			// below and turned into an InspectionFailed report.
			foreach (string path in enumerate(codexRootPath, "state_*.sqlite*", SearchOption.TopDirectoryOnly))
			{
				string fileName = Path.GetFileName(path);
				Match match = StateFilePattern.Match(fileName);
				if (!match.Success)
				{
					continue;
				}

				string id = match.Groups["id"].Value;
				string groupName = "state_" + id;
				if (!groupsById.TryGetValue(groupName, out MutableGroup? group))
				{
					group = new MutableGroup(groupName);
					groupsById.Add(groupName, group);
				}

				group.Add(path, fileName);
			}
		}
		catch (Exception exception)
		{
			return new CodexStateFileCleanupReport(
				CodexRootPath: codexRootPath,
				ActiveGroupName: null,
				ReclaimableBytes: 0,
				Groups: [],
				InspectionStatus: CodexStateFileCleanupInspectionStatus.InspectionFailed,
				InspectionErrorMessage: exception.Message);
		}

		if (groupsById.Count == 0)
		{
			return new CodexStateFileCleanupReport(
				CodexRootPath: codexRootPath,
				ActiveGroupName: null,
				ReclaimableBytes: 0,
				Groups: [],
				InspectionStatus: CodexStateFileCleanupInspectionStatus.Success);
		}

		// Local and Unspecified kinds are converted, and ToUniversalTime treats Unspecified as
		// local time.
		DateTime referenceUtc = nowUtc.Kind == DateTimeKind.Utc ? nowUtc : nowUtc.ToUniversalTime();
		TimeSpan gracePeriod = recentWriteGracePeriod ?? DefaultRecentWriteGracePeriod;
		// With now at 20:00 UTC and the default 12 hours, the threshold is 08:00; a group last
		// written at 07:59 is stale, while one written at exactly 08:00 is not, because the test
		// is strict.
		DateTime staleThresholdUtc = referenceUtc - gracePeriod;

		List<MutableGroup> orderedGroups = new(groupsById.Values);
		// Sorts newest first and breaks ties by name, so the same files always yield the same
		// active group.
		orderedGroups.Sort((left, right) =>
		{
			int byRecency = right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc);
			if (byRecency != 0)
			{
				return byRecency;
			}

			return string.Compare(left.GroupName, right.GroupName, StringComparison.OrdinalIgnoreCase);
		});

		string activeGroupName = orderedGroups[0].GroupName;
		long reclaimableBytes = 0;
		List<CodexStateFileCleanupGroup> cleanupGroups = new(orderedGroups.Count);

		for (var index = 0; index < orderedGroups.Count; index++)
		{
			MutableGroup group = orderedGroups[index];
			bool isMostRecent = index == 0;
			// The newest group is kept even when it is past the threshold, so at least one state
			// group always survives.
			bool isCandidate = !isMostRecent && group.LastWriteTimeUtc < staleThresholdUtc;
			if (isCandidate)
			{
				reclaimableBytes += group.TotalBytes;
			}

			cleanupGroups.Add(new CodexStateFileCleanupGroup(
				GroupName: group.GroupName,
				PrimaryFilePath: group.PrimaryFilePath!,
				LastWriteTimeUtc: group.LastWriteTimeUtc,
				TotalBytes: group.TotalBytes,
				IsMostRecentGroup: isMostRecent,
				IsCleanupCandidate: isCandidate,
				FilePaths: group.FilePaths.ToArray()));
		}

		return new CodexStateFileCleanupReport(
			CodexRootPath: codexRootPath,
			ActiveGroupName: activeGroupName,
			ReclaimableBytes: reclaimableBytes,
			Groups: cleanupGroups,
			InspectionStatus: CodexStateFileCleanupInspectionStatus.Success);
	}

	/// <summary>
	/// Collects the paths of one id during the scan, summing their sizes and keeping the latest
	/// write time.
	/// </summary>
	private sealed class MutableGroup(string groupName)
	{
		public string GroupName { get; } = groupName;

		public string? PrimaryFilePath { get; private set; }

		public long TotalBytes { get; private set; }

		public DateTime LastWriteTimeUtc { get; private set; } = DateTime.MinValue;

		public List<string> FilePaths { get; } = [];

		public void Add(string path, string fileName)
		{
			var info = new FileInfo(path);
			FilePaths.Add(path);
			// A file that disappears between listing and this call adds 0 bytes and
			// DateTime.MinValue, so it never raises the group's time.
			TotalBytes += info.Exists ? info.Length : 0;

			DateTime lastWriteUtc = info.Exists ? info.LastWriteTimeUtc : DateTime.MinValue;
			// Keeps the maximum over all of the group's files, so a fresh -wal file keeps the
			// whole group recent.
			if (lastWriteUtc > LastWriteTimeUtc)
			{
				LastWriteTimeUtc = lastWriteUtc;
			}

			if (fileName.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase))
			{
				PrimaryFilePath = path;
			}
		}
	}
}
