/*
 * Turns a raw disk instance name into a settings label. It strips a leading numeric index and,
 * when a bare drive letter remains, adds the volume label and size. FormatDisplayName runs the
 * steps in order: it removes the prefix, checks for a drive letter, then looks up metadata through
 * the supplied resolver or DriveInfo. It then tidies the label and formats the size. Whenever a
 * step yields nothing, the label falls back to the stripped name.
 */
using System;
using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace ResourceRadar.SettingsUi;

/// <summary>
/// Either field may be null, and FormatDisplayName leaves out of the label whichever one is null or
/// blank.
/// </summary>
internal readonly record struct DiskSourceVolumeMetadata(
    string? VolumeLabel,
    long? TotalSizeBytes);

internal static class DiskSourceDisplayFormatter
{
    internal static string FormatDisplayName(
        string rawInstance,
        Func<string, DiskSourceVolumeMetadata?>? volumeMetadataResolver = null)
    {
        string displayName = RemoveDiskIndexPrefix(rawInstance);
        if (!TryExtractSingleDriveLetter(displayName, out string? driveLetter))
        {
            return displayName;
        }

        // An injected resolver replaces the real DriveInfo lookup; e.g. "0 C:" with label "System"
        // and 549755813888 bytes becomes "C: (System, 512 GB)".
        DiskSourceVolumeMetadata? metadata =
            (volumeMetadataResolver ?? TryResolveVolumeMetadata)(driveLetter);
        if (metadata is null)
        {
            return displayName;
        }

        string? volumeLabel = NormalizeVolumeLabel(metadata.Value.VolumeLabel);
        string? sizeText = FormatVolumeSize(metadata.Value.TotalSizeBytes);
        if (volumeLabel is null && sizeText is null)
        {
            return displayName;
        }

        if (volumeLabel is not null && sizeText is not null)
        {
            return $"{driveLetter} ({volumeLabel}, {sizeText})";
        }

        return volumeLabel is not null
            ? $"{driveLetter} ({volumeLabel})"
            : $"{driveLetter} ({sizeText})";
    }

    private static string RemoveDiskIndexPrefix(string rawInstance)
    {
        if (string.IsNullOrWhiteSpace(rawInstance))
        {
            return string.Empty;
        }

        string trimmed = rawInstance.Trim();
        int index = 0;
        while (index < trimmed.Length && char.IsDigit(trimmed[index]))
        {
            index++;
        }

        // A prefix needs digits followed by whitespace, so "12C:" or a lone "7" comes back trimmed
        // but otherwise unchanged.
        if (index == 0 || index >= trimmed.Length || !char.IsWhiteSpace(trimmed[index]))
        {
            return trimmed;
        }

        while (index < trimmed.Length && char.IsWhiteSpace(trimmed[index]))
        {
            index++;
        }

        return index >= trimmed.Length
            ? trimmed
            : trimmed[index..];
    }

    private static bool TryExtractSingleDriveLetter(
        string display,
        [NotNullWhen(true)] out string? driveLetter)
    {
        // Only a letter plus a colon qualifies, so "C:\" skips the metadata lookup, and "d:" is
        // upper-cased to "D:".
        if (display.Length == 2 && char.IsAsciiLetter(display[0]) && display[1] == ':')
        {
            driveLetter = string.Create<char>(
                2,
                char.ToUpperInvariant(display[0]),
                static (span, letter) =>
                {
                    span[0] = letter;
                    span[1] = ':';
                });
            return true;
        }

        driveLetter = string.Empty;
        return false;
    }

    private static DiskSourceVolumeMetadata? TryResolveVolumeMetadata(string driveLetter)
    {
        try
        {
            // Appending the separator gives a root path such as "C:\"; a drive that is not ready
            // yields null, and the outer catch also turns constructor failures into null.
            var drive = new DriveInfo(driveLetter + Path.DirectorySeparatorChar);
            if (!drive.IsReady)
            {
                return null;
            }

            string? volumeLabel = null;
            long? totalSizeBytes = null;
            // Label and size are read in separate try blocks, so a failure on one still lets the
            // other appear; a zero size counts as unknown.
            try
            {
                volumeLabel = NormalizeVolumeLabel(drive.VolumeLabel);
            }
            catch (Exception)
            {
            }

            try
            {
                long value = drive.TotalSize;
                if (value > 0)
                {
                    totalSizeBytes = value;
                }
            }
            catch (Exception)
            {
            }

            // Returning null rather than empty metadata makes the caller fall back to the plain
            // name.
            return volumeLabel is not null || totalSizeBytes is not null
                ? new DiskSourceVolumeMetadata(volumeLabel, totalSizeBytes)
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string? NormalizeVolumeLabel(string? volumeLabel)
    {
        return string.IsNullOrWhiteSpace(volumeLabel)
            ? null
            : volumeLabel.Trim();
    }

    private static string? FormatVolumeSize(long? totalSizeBytes)
    {
        if (totalSizeBytes is null or <= 0)
        {
            return null;
        }

        long bytes = totalSizeBytes.Value;
        const double TiB = 1024d * 1024d * 1024d * 1024d;
        const double GiB = 1024d * 1024d * 1024d;
        const double MiB = 1024d * 1024d;
        const double KiB = 1024d;

        // Units step by 1024; e.g. 500107862016 bytes is about 465.76 GiB, which shows as "466
        // GB".
        return (double)bytes switch
        {
            >= TiB => FormatRoundedSize(bytes / TiB, "TB", allowFractionForSmallValues: true),
            >= GiB => FormatRoundedSize(bytes / GiB, "GB"),
            >= MiB => FormatRoundedSize(bytes / MiB, "MB"),
            >= KiB => FormatRoundedSize(bytes / KiB, "KB"),
            _ => bytes.ToString(CultureInfo.InvariantCulture) + " B"
        };
    }

    private static string FormatRoundedSize(
        double value,
        string unit,
        bool allowFractionForSmallValues = false)
    {
        // Only the TB branch sets the flag, so 1.5 TiB shows "1.5 TB" while 12 TiB shows "12 TB".
        if (allowFractionForSmallValues && value < 10)
        {
            double rounded = Math.Round(value, 1, MidpointRounding.AwayFromZero);
            string format = rounded % 1 == 0 ? "0" : "0.#";
            return rounded.ToString(format, CultureInfo.InvariantCulture) + " " + unit;
        }

        // Rounding is away from zero, so 2.5 shows as "3" rather than the banker's-rounded "2".
        double wholeNumber = Math.Round(value, MidpointRounding.AwayFromZero);
        return wholeNumber.ToString("0", CultureInfo.InvariantCulture) + " " + unit;
    }
}
