/*
 * Holds one cleanup run's before and after reports, its counts of deleted groups, files and bytes,
 * and the paths that failed.
 */
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexStateFileCleanupResult(
	CodexStateFileCleanupReport ReportBeforeCleanup,
	CodexStateFileCleanupReport ReportAfterCleanup,
	int DeletedGroupCount,
	int DeletedFileCount,
	int FailedFileCount,
	long DeletedBytes,
	IReadOnlyList<string> FailedFilePaths)
{
	public bool HasFailures
		=> FailedFileCount > 0;
}
