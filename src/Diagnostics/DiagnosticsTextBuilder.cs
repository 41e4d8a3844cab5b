/*
 * Turns a diagnostics snapshot into a plain-text report with a fixed section order, and builds a
 * redaction summary as it goes. Each field value passes through DiagnosticsRedactionGuard, and the
 * summary is threaded by ref through every Append helper. Build renders once and measures the
 * UTF-8 size. If the size is over the target, it renders again with the truncated flag and a fresh
 * summary, then cuts the body while keeping the Redaction And Limits tail. External service fields
 * are split into provider subsections by label predicates that share a consumed array, and
 * application-specific fields are grouped by a resource box number parsed from their labels.
 */
using System.Globalization;
using System.IO;
using System.Text;

namespace ResourceRadar.Diagnostics;

internal sealed class DiagnosticsTextBuilder
{
    public const string ContentType = "text/plain; charset=utf-8";
    /// <summary>
    /// Build compares the UTF-8 byte count of the rendered text against this value (262,144 bytes)
    /// to decide whether to truncate.
    /// </summary>
    public const int TargetMaxBytes = 256 * 1024;
    /// <summary>
    /// 524,288 bytes; in this class it is only written into the limits section of the report.
    /// </summary>
    public const int HardMaxBytes = 512 * 1024;

    /// <summary>
    /// TrimToTargetLimit and TrimTrailingWhitespace split and search on "\n", so this must stay a
    /// bare line feed for them to find section boundaries.
    /// </summary>
    private const string LineEnding = "\n";
    /// <summary>
    /// Besides underlining section titles, this exact string is part of the pattern
    /// TrimToTargetLimit uses to locate the limits section.
    /// </summary>
    private const string Rule = "------------------------------------------------------------";
    /// <summary>
    /// Used only when the snapshot carries no GeneratedAt of its own.
    /// </summary>
    private readonly IDiagnosticsClock _clock;

    public DiagnosticsTextBuilder(IDiagnosticsClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
    }

    public DiagnosticsTextReport Build(DiagnosticsReportSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        // The snapshot time wins over the clock, and it is normalized once so both renders and the
        // returned report share the same instant.
        var generatedUtc = DiagnosticsTimestamp.NormalizeUtc(snapshot.GeneratedAt ?? _clock.UtcNow);
        var summary = snapshot.RedactionSummary;
        // Render adds the summary of each sanitized value into this ref copy, starting from the
        // snapshot's own counts.
        var text = Render(snapshot, generatedUtc, reportTruncated: false, ref summary);
        var truncated = Encoding.UTF8.GetByteCount(text) > TargetMaxBytes;
        if (truncated)
        {
            // Reset to the snapshot's starting summary; otherwise the counts from the first render
            // would be added a second time.
            summary = snapshot.RedactionSummary;
            // The second render differs from the first only in the "Report Truncated: true" line,
            // so it is still oversized and must be cut.
            text = Render(snapshot, generatedUtc, reportTruncated: true, ref summary);
            // The returned summary reflects the whole second render, including fields that
            // trimming later removes from the text.
            text = TrimToTargetLimit(text);
        }

        return new DiagnosticsTextReport(text, generatedUtc, truncated, summary);
    }

    /// <summary>
    /// Produces a form like yyyy-MM-ddTHH:mm:ssZ with invariant digits; the T and Z are quoted
    /// literals, not format specifiers.
    /// </summary>
    public static string FormatTimestampUtc(DateTime value)
    {
        var utc = DiagnosticsTimestamp.NormalizeUtc(value);
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Appends the machine's offset to the local time, so an offset of minus five and a half hours
    /// produces a suffix of " UTC-05:30".
    /// </summary>
    public static string FormatTimestampLocal(DateTime value)
    {
        var utc = DiagnosticsTimestamp.NormalizeUtc(value);
        var local = utc.ToLocalTime();
        // The offset is taken at the converted instant, so daylight saving in effect at that
        // moment is reflected rather than the current one.
        var offset = TimeZoneInfo.Local.GetUtcOffset(local);
        return local.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC" + FormatUtcOffset(offset);
    }

    /// <summary>
    /// Sections are written in a fixed order, and the limits section comes last. It reads the
    /// summary accumulated by everything before it, and TrimToTargetLimit expects it to be the
    /// final block.
    /// </summary>
    private static string Render(
        DiagnosticsReportSnapshot snapshot,
        DateTime generatedUtc,
        bool reportTruncated,
        ref DiagnosticsRedactionSummary redactionSummary)
    {
        var sb = new StringBuilder();
        AppendLine(sb, "Resource Radar Diagnostics");
        AppendLine(sb, string.Empty);
        // Even generated header values go through AppendKeyValue, so they are sanitized and
        // counted like snapshot data.
        AppendKeyValue(sb, "Generated UTC", FormatTimestampUtc(generatedUtc), ref redactionSummary);
        AppendKeyValue(sb, "Generated Local Time", FormatTimestampLocal(generatedUtc), ref redactionSummary);
        AppendKeyValue(sb, "Schema Version", snapshot.SchemaVersion.ToString(CultureInfo.InvariantCulture), ref redactionSummary);
        AppendKeyValue(sb, "Report Format", ContentType, ref redactionSummary);
        AppendKeyValue(sb, "Report Truncated", reportTruncated ? "true" : "false", ref redactionSummary);

        // These four sections are always emitted in this order whatever order the snapshot holds
        // them in; a missing one prints "Unavailable".
        AppendConfiguredSections(
            sb,
            snapshot.Sections,
            new[] { "App", "User Identity", "System", "Resource Radar State" },
            ref redactionSummary);
        AppendExternalServiceChecks(sb, snapshot.Sections, ref redactionSummary);
        AppendEvents(sb, snapshot.RecentEvents, ref redactionSummary);
        AppendErrors(sb, snapshot.ErrorsAndWarnings, ref redactionSummary);
        AppendApplicationSpecificDiagnostics(sb, snapshot.Sections, ref redactionSummary);
        AppendRedactionAndLimits(sb, redactionSummary);

        // Strips trailing whitespace per line and at the very end, so the byte count in Build
        // matches the returned text.
        return TrimTrailingWhitespace(sb.ToString());
    }

    private static void AppendConfiguredSections(
        StringBuilder sb,
        IReadOnlyList<DiagnosticsReportSection> sections,
        IReadOnlyList<string> requiredSectionOrder,
        ref DiagnosticsRedactionSummary redactionSummary)
    {
        foreach (var title in requiredSectionOrder)
        {
            // Ordinal title match. If a title appears twice, only the first section is used;
            // snapshot sections whose titles are not listed are not printed here.
            var section = sections.FirstOrDefault(item => string.Equals(item.Title, title, StringComparison.Ordinal));
            AppendSectionHeader(sb, title);
            if (section is null || section.Fields.Count == 0)
            {
                AppendLine(sb, "Unavailable");
                continue;
            }

            foreach (var field in section.Fields)
            {
                // IsSafeCategory selects which sanitizer AppendKeyValue applies to the value.
                AppendKeyValue(sb, field.Label, field.Value, field.IsSafeCategory, ref redactionSummary);
            }
        }
    }

    private static void AppendExternalServiceChecks(StringBuilder sb, IReadOnlyList<DiagnosticsReportSection> sections, ref DiagnosticsRedactionSummary redactionSummary)
    {
        // A missing section becomes an empty list, so each subsection below prints "Unavailable".
        var fields = FindSection(sections, "External Service Checks")?.Fields ?? Array.Empty<DiagnosticsReportField>();
        // Runs parallel to fields and is shared by all subsection calls, so a field claimed by an
        // earlier subsection is skipped by later predicates; call order therefore matters.
        var consumed = new bool[fields.Count];

        AppendSectionHeader(sb, "External Service Checks");
        // No leading blank here because the section header already ends with the rule line.
        AppendProviderSubsection(sb, "Claude Summary", fields, consumed, IsClaudeSummaryField, includeLeadingBlank: false, ref redactionSummary);
        AppendProviderSubsection(sb, "Claude Credential Diagnostics", fields, consumed, IsClaudeCredentialDiagnosticField, includeLeadingBlank: true, ref redactionSummary);
        // The quota predicate accepts any "Claude " label not matched by the two before it, so it
        // depends on those being checked by their own rules.
        AppendProviderSubsection(sb, "Claude Quota Diagnostics", fields, consumed, IsClaudeQuotaDiagnosticField, includeLeadingBlank: true, ref redactionSummary);
        AppendProviderSubsection(sb, "Codex Summary", fields, consumed, IsCodexSummaryField, includeLeadingBlank: true, ref redactionSummary);
        AppendProviderSubsection(sb, "Codex Runtime Diagnostics", fields, consumed, IsCodexRuntimeDiagnosticField, includeLeadingBlank: true, ref redactionSummary);
        AppendProviderSubsection(sb, "Codex Quota Diagnostics", fields, consumed, IsCodexQuotaDiagnosticField, includeLeadingBlank: true, ref redactionSummary);

        var hasOther = false;
        // Any field no predicate claimed, such as a label starting "ClaudeX" or one with no
        // provider prefix, sets hasOther.
        for (var index = 0; index < fields.Count; index++)
        {
            hasOther |= !consumed[index];
        }

        if (!hasOther)
        {
            return;
        }

        // Leftover fields print in their original order under this catch-all heading; the heading
        // is skipped when nothing is left over.
        AppendSubsectionHeader(sb, "Other External Service Diagnostics", includeLeadingBlank: true);
        for (var index = 0; index < fields.Count; index++)
        {
            if (!consumed[index])
            {
                AppendKeyValue(sb, fields[index].Label, fields[index].Value, fields[index].IsSafeCategory, ref redactionSummary);
            }
        }
    }

    /// <summary>
    /// Always writes the heading, then every unclaimed field whose raw label matches, marking each
    /// as consumed; "Unavailable" is printed when none matched.
    /// </summary>
    private static void AppendProviderSubsection(
        StringBuilder sb,
        string title,
        IReadOnlyList<DiagnosticsReportField> fields,
        bool[] consumed,
        Func<string, bool> predicate,
        bool includeLeadingBlank,
        ref DiagnosticsRedactionSummary redactionSummary)
    {
        AppendSubsectionHeader(sb, title, includeLeadingBlank);

        var appended = false;
        for (var index = 0; index < fields.Count; index++)
        {
            // The predicate sees the untrimmed label, while AppendKeyValue trims it, so a label
            // with a leading space matches no exact-name check here.
            if (consumed[index] || !predicate(fields[index].Label))
            {
                continue;
            }

            AppendKeyValue(sb, fields[index].Label, fields[index].Value, fields[index].IsSafeCategory, ref redactionSummary);
            consumed[index] = true;
            appended = true;
        }

        if (!appended)
        {
            AppendLine(sb, "Unavailable");
        }
    }

    private static bool IsClaudeSummaryField(string label)
    {
        // Exact matches only, so "Claude Enabled Flag" is not a summary field and falls to the
        // credential or quota checks.
        return string.Equals(label, "Claude", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Enabled", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Presentation State", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Connected", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Auth Result", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Status Message", StringComparison.Ordinal) ||
               string.Equals(label, "Claude Unavailable Reasons", StringComparison.Ordinal);
    }

    private static bool IsClaudeCredentialDiagnosticField(string label)
    {
        // Prefix matches, so "Claude Credential Source" and "Claude Account Type" both land in the
        // credential subsection.
        return label.StartsWith("Claude Credential", StringComparison.Ordinal) ||
               label.StartsWith("Claude Refresh Token", StringComparison.Ordinal) ||
               label.StartsWith("Claude Scope", StringComparison.Ordinal) ||
               label.StartsWith("Claude Account", StringComparison.Ordinal) ||
               label.StartsWith("Claude Provider", StringComparison.Ordinal) ||
               label.StartsWith("Claude Recovery", StringComparison.Ordinal);
    }

    private static bool IsClaudeQuotaDiagnosticField(string label)
    {
        // For example "Claude Quota Used" passes. "Claude" alone fails the trailing-space prefix
        // but is already a summary field.
        return label.StartsWith("Claude ", StringComparison.Ordinal) &&
               !IsClaudeSummaryField(label) &&
               !IsClaudeCredentialDiagnosticField(label);
    }

    private static bool IsCodexSummaryField(string label)
    {
        // Exact matches, mirroring the Claude summary names with the Codex prefix.
        return string.Equals(label, "Codex", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Enabled", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Presentation State", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Connected", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Auth Result", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Status Message", StringComparison.Ordinal) ||
               string.Equals(label, "Codex Unavailable Reasons", StringComparison.Ordinal);
    }

    private static bool IsCodexRuntimeDiagnosticField(string label)
    {
        // Prefix matches; any label starting with one of these goes to the runtime subsection
        // before the quota check runs.
        return label.StartsWith("Codex Credential", StringComparison.Ordinal) ||
               label.StartsWith("Codex Auth File", StringComparison.Ordinal) ||
               label.StartsWith("Codex Account", StringComparison.Ordinal) ||
               label.StartsWith("Codex Runtime", StringComparison.Ordinal) ||
               label.StartsWith("Codex App Server", StringComparison.Ordinal) ||
               label.StartsWith("Codex Refresh Current Operation", StringComparison.Ordinal) ||
               label.StartsWith("Codex Account Data Check UTC", StringComparison.Ordinal) ||
               label.StartsWith("Codex Pending Account Switch", StringComparison.Ordinal) ||
               label.StartsWith("Codex Auto Connect Suppressed", StringComparison.Ordinal) ||
               label.StartsWith("Codex Retained Previous Snapshot", StringComparison.Ordinal) ||
               label.StartsWith("Codex Suppressed Usage", StringComparison.Ordinal) ||
               label.StartsWith("Codex Watcher", StringComparison.Ordinal);
    }

    private static bool IsCodexQuotaDiagnosticField(string label)
    {
        // Catch-all for "Codex " labels that are neither summary nor runtime fields.
        return label.StartsWith("Codex ", StringComparison.Ordinal) &&
               !IsCodexSummaryField(label) &&
               !IsCodexRuntimeDiagnosticField(label);
    }

    private static void AppendApplicationSpecificDiagnostics(StringBuilder sb, IReadOnlyList<DiagnosticsReportSection> sections, ref DiagnosticsRedactionSummary redactionSummary)
    {
        var fields = FindSection(sections, "Application-Specific Diagnostics")?.Fields ?? Array.Empty<DiagnosticsReportField>();
        AppendSectionHeader(sb, "Application-Specific Diagnostics");
        if (fields.Count == 0)
        {
            AppendLine(sb, "Unavailable");
            return;
        }

        // Records each box number in first-appearance order, so groups render in snapshot order
        // rather than by number.
        var resourceBoxOrder = new List<int>();
        var resourceBoxes = new Dictionary<int, List<DiagnosticsReportField>>();
        var otherFields = new List<DiagnosticsReportField>();
        foreach (var field in fields)
        {
            // For example "Resource Box 2 CPU" yields index 2 and label "CPU"; labels that do not
            // parse go to otherFields.
            if (!TryParseResourceBoxField(field.Label, out var resourceBoxIndex, out var fieldLabel))
            {
                otherFields.Add(field);
                continue;
            }

            if (!resourceBoxes.TryGetValue(resourceBoxIndex, out var resourceBoxFields))
            {
                resourceBoxFields = new List<DiagnosticsReportField>();
                resourceBoxes.Add(resourceBoxIndex, resourceBoxFields);
                resourceBoxOrder.Add(resourceBoxIndex);
            }

            // Rebuilt with the stripped label so output reads "CPU:", keeping the original
            // safe-category flag.
            resourceBoxFields.Add(field.IsSafeCategory
                ? DiagnosticsReportField.SafeCategory(fieldLabel, field.Value)
                : DiagnosticsReportField.Text(fieldLabel, field.Value));
        }

        // Puts a blank line between consecutive groups but not before the first.
        var renderedGroup = false;
        foreach (var resourceBoxIndex in resourceBoxOrder)
        {
            if (renderedGroup)
            {
                AppendLine(sb, string.Empty);
            }

            AppendResourceBoxFields(sb, resourceBoxIndex, resourceBoxes[resourceBoxIndex], ref redactionSummary);
            renderedGroup = true;
        }

        if (otherFields.Count > 0)
        {
            if (renderedGroup)
            {
                AppendLine(sb, string.Empty);
            }

            foreach (var field in otherFields)
            {
                AppendKeyValue(sb, field.Label, field.Value, field.IsSafeCategory, ref redactionSummary);
            }

            renderedGroup = true;
        }

        if (!renderedGroup)
        {
            AppendLine(sb, "Unavailable");
        }
    }

    /// <summary>
    /// Uses the first field labeled "Label" as the group heading value, or "Box N" when there is
    /// none. Every field labeled "Label" is left out of the body lines.
    /// </summary>
    private static void AppendResourceBoxFields(StringBuilder sb, int resourceBoxIndex, IReadOnlyList<DiagnosticsReportField> fields, ref DiagnosticsRedactionSummary redactionSummary)
    {
        var hasLabel = false;
        string? label = null;
        foreach (var field in fields)
        {
            if (string.Equals(field.Label, "Label", StringComparison.Ordinal))
            {
                hasLabel = true;
                label = field.Value;
                break;
            }
        }

        var resourceBoxName = string.Create(CultureInfo.InvariantCulture, $"Box {resourceBoxIndex}");
        // The heading value is sanitized as plain text under the label "Resource Box", even if the
        // source field was safe-category.
        AppendKeyValue(sb, "Resource Box", hasLabel ? label : resourceBoxName, ref redactionSummary);
        foreach (var field in fields)
        {
            if (!string.Equals(field.Label, "Label", StringComparison.Ordinal))
            {
                AppendKeyValue(sb, field.Label, field.Value, field.IsSafeCategory, ref redactionSummary);
            }
        }
    }

    private static bool TryParseResourceBoxField(string label, out int resourceBoxIndex, out string fieldLabel)
    {
        resourceBoxIndex = 0;
        fieldLabel = string.Empty;
        // Labels must start with this exact text, trailing space included.
        const string Prefix = "Resource Box ";
        if (!label.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return false;
        }

        var index = Prefix.Length;
        var digitsStart = index;
        // Scans the run of digits after the prefix to find where the box number ends.
        while (index < label.Length && char.IsDigit(label[index]))
        {
            index++;
        }

        // Requires at least one digit followed by a space, so "Resource Box 3" and "Resource Box
        // X" both fail.
        if (index == digitsStart || index >= label.Length || label[index] != ' ')
        {
            return false;
        }

        // NumberStyles.None accepts only plain digits, so overflow such as "Resource Box
        // 99999999999 CPU" returns false and the field is treated as an other field.
        if (!int.TryParse(label[digitsStart..index], NumberStyles.None, CultureInfo.InvariantCulture, out resourceBoxIndex))
        {
            return false;
        }

        // "Resource Box 1   " trims to an empty label and is rejected.
        fieldLabel = label[(index + 1)..].Trim();
        return fieldLabel.Length > 0;
    }

    private static void AppendEvents(StringBuilder sb, IReadOnlyList<DiagnosticsEventEntry> events, ref DiagnosticsRedactionSummary redactionSummary)
    {
        AppendSectionHeader(sb, "Recent Events");
        if (events.Count == 0)
        {
            AppendLine(sb, "Unavailable");
            return;
        }

        foreach (var entry in events)
        {
            // Category, code and message are each sanitized, and all three summaries are added
            // before the line is written.
            var category = DiagnosticsRedactionGuard.Sanitize(entry.Category);
            var code = DiagnosticsRedactionGuard.Sanitize(entry.Code);
            var message = DiagnosticsRedactionGuard.Sanitize(entry.Message);
            redactionSummary = redactionSummary.Add(category.Summary).Add(code.Summary).Add(message.Summary);

            // A count of 3 gives " (repeated 3 times)"; a count of 1 or less adds nothing.
            var repeatText = entry.OccurrenceCount > 1
                ? string.Create(CultureInfo.InvariantCulture, $" (repeated {entry.OccurrenceCount} times)")
                : string.Empty;
            // One line per event, stamped with its last-seen time; a null sanitized part prints
            // "Unavailable".
            AppendLine(
                sb,
                string.Create(
                    CultureInfo.InvariantCulture,
                    $"[{FormatTimestampUtc(entry.LastSeenUtc)}] [{FormatLevel(entry.Level)}] [{category.Value ?? "Unavailable"}] {code.Value ?? "Unavailable"}: {message.Value ?? "Unavailable"}{repeatText}"));
        }
    }

    private static void AppendErrors(StringBuilder sb, IReadOnlyList<DiagnosticsErrorEntry> errors, ref DiagnosticsRedactionSummary redactionSummary)
    {
        // Unlike Recent Events, this section is omitted entirely when there are no entries.
        if (errors.Count == 0)
        {
            return;
        }

        AppendSectionHeader(sb, "Errors and Warnings");
        foreach (var item in errors)
        {
            // Each entry is written as seven key/value lines, each sanitized and counted
            // separately.
            AppendKeyValue(sb, "Time UTC", FormatTimestampUtc(item.TimeUtc), ref redactionSummary);
            AppendKeyValue(sb, "Level", FormatLevel(item.Level), ref redactionSummary);
            AppendKeyValue(sb, "Category", item.Category, ref redactionSummary);
            AppendKeyValue(sb, "Code", item.Code, ref redactionSummary);
            AppendKeyValue(sb, "Message", item.Message, ref redactionSummary);
            AppendKeyValue(sb, "Exception Type", item.ExceptionType, ref redactionSummary);
            AppendKeyValue(sb, "Stack Trace", item.StackTrace, ref redactionSummary);
            // A blank line separates entries; trailing ones are removed by the final whitespace
            // trim.
            AppendLine(sb, string.Empty);
        }
    }

    /// <summary>
    /// Written directly without sanitization; the values are counts and flags from the accumulated
    /// summary.
    /// </summary>
    private static void AppendRedactionAndLimits(StringBuilder sb, DiagnosticsRedactionSummary summary)
    {
        AppendSectionHeader(sb, "Redaction And Limits");
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Redacted Field Count: {summary.RedactedFieldCount}"));
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Omitted Field Count: {summary.OmittedFieldCount}"));
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Raw Identifiers Omitted: {summary.RawIdentifierOmittedCount}"));
        // Boolean.ToString gives "True" or "False", which is lowered to "true" or "false" to match
        // the header style.
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Credentials Collected: {summary.CredentialsCollected.ToString().ToLowerInvariant()}"));
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Tokens Collected: {summary.TokensCollected.ToString().ToLowerInvariant()}"));
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Normal Target Bytes: {TargetMaxBytes}"));
        AppendLine(sb, string.Create(CultureInfo.InvariantCulture, $"Hard Maximum Bytes: {HardMaxBytes}"));
    }

    /// <summary>
    /// Each header starts with a blank line, which yields the "\n" + title + "\n" + Rule sequence
    /// that TrimToTargetLimit searches for.
    /// </summary>
    private static void AppendSectionHeader(StringBuilder sb, string title)
    {
        AppendLine(sb, string.Empty);
        AppendLine(sb, title);
        AppendLine(sb, Rule);
    }

    private static void AppendSubsectionHeader(StringBuilder sb, string title, bool includeLeadingBlank)
    {
        if (includeLeadingBlank)
        {
            AppendLine(sb, string.Empty);
        }

        AppendLine(sb, title);
    }

    /// <summary>
    /// Returns the first ordinal title match, or null when none matches.
    /// </summary>
    private static DiagnosticsReportSection? FindSection(IReadOnlyList<DiagnosticsReportSection> sections, string title)
    {
        return sections.FirstOrDefault(item => string.Equals(item.Title, title, StringComparison.Ordinal));
    }

    /// <summary>
    /// Values without an explicit flag go through the field sanitizer rather than the safe-category
    /// one.
    /// </summary>
    private static void AppendKeyValue(StringBuilder sb, string label, string? value, ref DiagnosticsRedactionSummary summary)
    {
        AppendKeyValue(sb, label, value, isSafeCategory: false, ref summary);
    }

    private static void AppendKeyValue(StringBuilder sb, string label, string? value, bool isSafeCategory, ref DiagnosticsRedactionSummary summary)
    {
        // A blank or null label becomes "Unknown". The label is trimmed before sanitizing, so the
        // guard sees the same label that is printed.
        var displayLabel = string.IsNullOrWhiteSpace(label) ? "Unknown" : label.Trim();
        var sanitized = isSafeCategory
            ? DiagnosticsRedactionGuard.SanitizeSafeCategory(value)
            : DiagnosticsRedactionGuard.SanitizeField(displayLabel, value);
        summary = summary.Add(sanitized.Summary);
        // A null sanitized value prints "Unavailable".
        AppendLine(sb, displayLabel + ": " + (sanitized.Value ?? "Unavailable"));
    }

    private static void AppendLine(StringBuilder sb, string value)
    {
        // An empty string produces a bare newline, which is how blank separator lines are made.
        sb.Append(value.TrimEnd()).Append(LineEnding);
    }

    /// <summary>
    /// Any level other than the three named ones prints as WARN.
    /// </summary>
    private static string FormatLevel(DiagnosticsEventLevel level)
    {
        return level switch
        {
            DiagnosticsEventLevel.Info => "INFO",
            DiagnosticsEventLevel.Warning => "WARN",
            DiagnosticsEventLevel.Error => "ERROR",
            _ => "WARN"
        };
    }

    private static string FormatUtcOffset(TimeSpan offset)
    {
        // Duration gives the absolute value, so the sign is chosen first; a zero offset prints
        // "+00:00".
        var sign = offset < TimeSpan.Zero ? "-" : "+";
        var value = offset.Duration();
        return sign + value.Hours.ToString("D2", CultureInfo.InvariantCulture) + ":" + value.Minutes.ToString("D2", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Keeps the limits section intact and shortens only the body before it, inserting a truncation
    /// marker between the two.
    /// </summary>
    private static string TrimToTargetLimit(string text)
    {
        var limitationStart = text.IndexOf("\nRedaction And Limits\n" + Rule + "\n", StringComparison.Ordinal);
        // Minus one (not found) or position zero means there is no body to shorten separately, so
        // the whole text is cut from the end instead.
        if (limitationStart <= 0)
        {
            return TrimToTargetLimitFromEnd(text, "\n[Report body truncated]\n");
        }

        var limitationTail = text[limitationStart..];
        var body = text[..limitationStart];
        // Drops one character at a time from the body's end and re-measures the full candidate in
        // UTF-8 bytes until it fits or the body is empty.
        while (Encoding.UTF8.GetByteCount(TrimTrailingWhitespace(body) + "\n[Report body truncated]\n" + limitationTail) > TargetMaxBytes && body.Length > 0)
        {
            body = body[..^1];
        }

        // If the tail alone is still over the target with an empty body, the check below fails and
        // the fallback cuts from the end, losing the tail.
        var candidate = TrimTrailingWhitespace(body) + "\n[Report body truncated]\n" + TrimTrailingWhitespace(limitationTail);
        return Encoding.UTF8.GetByteCount(candidate) <= TargetMaxBytes
            ? TrimTrailingWhitespace(candidate)
            : TrimToTargetLimitFromEnd(text, "\n[Report body truncated]\n");
    }

    /// <summary>
    /// Keeps the longest prefix whose size with the marker fits the target. The marker's trailing
    /// newline is then dropped, so the text ends with "[Report body truncated]".
    /// </summary>
    private static string TrimToTargetLimitFromEnd(string text, string marker)
    {
        var trimmed = text;
        while (Encoding.UTF8.GetByteCount(trimmed + marker) > TargetMaxBytes && trimmed.Length > 0)
        {
            trimmed = trimmed[..^1];
        }

        return TrimTrailingWhitespace(trimmed) + marker.TrimEnd();
    }

    /// <summary>
    /// Trims trailing whitespace on each line, then trims the end of the whole text, which removes
    /// blank lines at the end but keeps inner blank lines.
    /// </summary>
    private static string TrimTrailingWhitespace(string text)
    {
        var lines = text.Split('\n');
        for (var index = 0; index < lines.Length; index++)
        {
            lines[index] = lines[index].TrimEnd();
        }

        return string.Join("\n", lines).TrimEnd();
    }
}
