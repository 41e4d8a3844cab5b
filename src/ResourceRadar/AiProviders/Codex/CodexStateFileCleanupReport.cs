/*
 * Holds one inspection's outcome: the root, the active group, bytes in candidate groups, all
 * groups newest first, a status and an optional error message.
 */
using System.Collections.Generic;

namespace ResourceRadar.AiProviders.Codex;

internal readonly record struct CodexStateFileCleanupReport(
	string CodexRootPath,
	string? ActiveGroupName,
	long ReclaimableBytes,
	IReadOnlyList<CodexStateFileCleanupGroup> Groups,
	CodexStateFileCleanupInspectionStatus InspectionStatus = CodexStateFileCleanupInspectionStatus.Success,
	string? InspectionErrorMessage = null)
{
	/// <summary>
	/// Requires a successful inspection and more than zero reclaimable bytes, so candidates whose
	/// files are all empty do not trigger cleanup.
	/// </summary>
	public bool HasCleanupCandidates
		=> InspectionStatus == CodexStateFileCleanupInspectionStatus.Success && ReclaimableBytes > 0;

	public bool HasInspectionError
		=> InspectionStatus == CodexStateFileCleanupInspectionStatus.InspectionFailed;
}
