/*
 * Describes one set of state files that share an id, with its size, newest write and cleanup
 * flags.
 */
using System;
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexStateFileCleanupGroup(
	string GroupName,
	string PrimaryFilePath,
	DateTime LastWriteTimeUtc,
	long TotalBytes,
	bool IsMostRecentGroup,
	bool IsCleanupCandidate,
	IReadOnlyList<string> FilePaths);
