/*
 * Holds the result of a health scan (a score, a timestamp and a list of findings) and renders it
 * as either a Markdown or a standalone HTML report. The severity counts and the fixable subset are
 * recomputed from the findings list on every access, so both renderers show the same numbers. Each
 * renderer walks the findings twice in list order: first for a summary table, then for a
 * per-finding detail section.
 */
using System.Net;
using System.Text;

namespace PrilaRen;

/// <summary>
/// The optional trailing members default to null or false, so a finding built with only the six
/// text and severity fields is never counted as fixable.
/// </summary>
internal sealed record AuditFinding(
    string Title,
    string Category,
    HealthSeverity Severity,
    string CurrentState,
    string Recommendation,
    string Rationale,
    SettingDefinition? TargetSetting = null,
    long? RecommendedValue = null,
    bool CanAutoRepair = false,
    string? AdapterKey = null,
    string? AdapterName = null
);

internal sealed record HealthAuditReport(
    int Score,
    IReadOnlyList<AuditFinding> Findings,
    DateTime ScannedAt
)
{
    /// <summary>
    /// Each count iterates Findings on every call. A severity outside these three would be counted
    /// by none of them, while both renderers would still label it Warning.
    /// </summary>
    public int OptimalCount => Findings.Count(f => f.Severity == HealthSeverity.Optimal);
    public int AdvisoryCount => Findings.Count(f => f.Severity == HealthSeverity.Advisory);
    public int WarningCount => Findings.Count(f => f.Severity == HealthSeverity.Warning);

    /// <summary>
    /// Both conditions must hold, so a finding flagged CanAutoRepair but lacking a TargetSetting is
    /// left out. A new list is built on each access.
    /// </summary>
    public IReadOnlyList<AuditFinding> FixableFindings =>
        Findings.Where(f => f.CanAutoRepair && f.TargetSetting != null).ToList();

    public string ToMarkdown()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# brightroute.example Network Optimizer - Health & Config Audit Report");
        sb.AppendLine();
        // ScannedAt is printed as stored, with no time zone conversion, using a 24-hour clock, for
        // example 2024-01-05 14:03:09.
        sb.AppendLine($"- **Scan Timestamp**: {ScannedAt:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"- **Overall Network Health Score**: {Score} / 100");
        sb.AppendLine($"- **Findings Summary**: {OptimalCount} Optimal, {AdvisoryCount} Advisory, {WarningCount} Warning(s)");
        sb.AppendLine();

        sb.AppendLine("## Audit Findings Checklist");
        sb.AppendLine();
        sb.AppendLine("| Status | Category | Inspection Item | Current State | Recommendation |");
        sb.AppendLine("| :--- | :--- | :--- | :--- | :--- |");
        foreach (var f in Findings)
        {
            // The default arm means any severity that is not Optimal or Advisory shows as a
            // warning.
            var sev = f.Severity switch
            {
                HealthSeverity.Optimal => "✔ Optimal",
                HealthSeverity.Advisory => "▲ Advisory",
                _ => "✖ Warning"
            };
            // Only CurrentState has its pipes escaped. A value such as "on|off" becomes "on\|off",
            // so it stays in one cell instead of splitting the row into extra columns.
            sb.AppendLine($"| {sev} | {f.Category} | {f.Title} | {f.CurrentState.Replace("|", "\\|")} | {f.Recommendation} |");
        }
        sb.AppendLine();

        sb.AppendLine("## Technical Rationale & Remediation Details");
        sb.AppendLine();
        // The detail section uses list items rather than a table, so the text here is written
        // without pipe escaping.
        foreach (var f in Findings)
        {
            // The severity is shown by its enum name, not by the symbol labels used in the
            // checklist.
            sb.AppendLine($"### {f.Title} ({f.Severity})");
            sb.AppendLine($"- **Category**: {f.Category}");
            sb.AppendLine($"- **Current State**: {f.CurrentState}");
            sb.AppendLine($"- **Recommendation**: {f.Recommendation}");
            sb.AppendLine($"- **Technical Rationale**: {f.Rationale}");
            sb.AppendLine();
        }

        return sb.ToString();
    }

    public string ToHtml()
    {
        var sb = new StringBuilder();
        // The style block is inline, so the report renders correctly as a single file with no
        // other resources.
        sb.AppendLine("<!DOCTYPE html><html><head><meta charset='utf-8'><title>brightroute.example Network Optimizer - Audit Report</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body { font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', Roboto, Helvetica, Arial, sans-serif; margin: 30px; color: #1e293b; background: #f8fafc; }");
        sb.AppendLine("h1 { color: #0f2d4b; } h2, h3 { color: #1e293b; }");
        sb.AppendLine(".badge { display: inline-block; padding: 4px 10px; border-radius: 6px; font-weight: bold; font-size: 13px; }");
        sb.AppendLine(".optimal { background: #dcfce7; color: #166534; }");
        sb.AppendLine(".advisory { background: #ffedd5; color: #9a3412; }");
        sb.AppendLine(".warning { background: #fee2e2; color: #991b1b; }");
        sb.AppendLine(".card { background: white; padding: 20px; border-radius: 8px; box-shadow: 0 1px 3px rgba(0,0,0,0.1); margin-bottom: 20px; }");
        sb.AppendLine("table { width: 100%; border-collapse: collapse; margin-top: 15px; }");
        sb.AppendLine("th, td { text-align: left; padding: 10px 12px; border-bottom: 1px solid #e2e8f0; font-size: 14px; }");
        sb.AppendLine("th { background-color: #0f2d4b; color: white; }");
        sb.AppendLine("tr:nth-child(even) { background-color: #f8fafc; }");
        sb.AppendLine("</style></head><body>");

        sb.AppendLine("<div class='card'>");
        sb.AppendLine("<h1>⚡ brightroute.example Network Optimizer</h1>");
        // Score and the timestamp are numeric and formatted values, so they are inserted without
        // HTML encoding.
        sb.AppendLine($"<p><strong>Scan Timestamp:</strong> {ScannedAt:yyyy-MM-dd HH:mm:ss} | <strong>Health Score:</strong> {Score}/100</p>");
        sb.AppendLine($"<p><strong>Summary:</strong> <span class='badge optimal'>{OptimalCount} Optimal</span> <span class='badge advisory'>{AdvisoryCount} Advisory</span> <span class='badge warning'>{WarningCount} Warning(s)</span></p>");
        sb.AppendLine("</div>");

        sb.AppendLine("<div class='card'>");
        sb.AppendLine("<h2>Audit Inspection Checklist</h2>");
        sb.AppendLine("<table><tr><th>Status</th><th>Inspection Item</th><th>Category</th><th>Current State</th><th>Recommendation</th></tr>");
        foreach (var f in Findings)
        {
            // The class names match the .optimal, .advisory and .warning rules in the style block,
            // which give each badge its colours.
            var badgeClass = f.Severity switch { HealthSeverity.Optimal => "optimal", HealthSeverity.Advisory => "advisory", _ => "warning" };
            var label = f.Severity switch { HealthSeverity.Optimal => "Optimal", HealthSeverity.Advisory => "Advisory", _ => "Warning" };
            // Every text field is HTML-encoded, so characters such as < or & in finding text show
            // literally and cannot break the markup. The column order here puts Inspection Item
            // before Category, unlike the Markdown table.
            sb.AppendLine($"<tr><td><span class='badge {badgeClass}'>{label}</span></td><td><strong>{WebUtility.HtmlEncode(f.Title)}</strong></td><td>{WebUtility.HtmlEncode(f.Category)}</td><td>{WebUtility.HtmlEncode(f.CurrentState)}</td><td>{WebUtility.HtmlEncode(f.Recommendation)}</td></tr>");
        }
        sb.AppendLine("</table></div>");

        sb.AppendLine("<div class='card'><h2>Technical Details & Rationale</h2>");
        foreach (var f in Findings)
        {
            sb.AppendLine($"<h3>{WebUtility.HtmlEncode(f.Title)}</h3>");
            sb.AppendLine($"<p><strong>Category:</strong> {WebUtility.HtmlEncode(f.Category)} | <strong>State:</strong> {WebUtility.HtmlEncode(f.CurrentState)}</p>");
            sb.AppendLine($"<p><strong>Recommendation:</strong> {WebUtility.HtmlEncode(f.Recommendation)}</p>");
            // The horizontal rule separates consecutive findings. The last finding also gets one
            // before the card closes.
            sb.AppendLine($"<p><strong>Rationale:</strong> {WebUtility.HtmlEncode(f.Rationale)}</p><hr style='border:0;border-top:1px solid #e2e8f0;'>");
        }
        // This closes the detail card together with the body and html elements opened in the
        // header.
        sb.AppendLine("</div></body></html>");
        return sb.ToString();
    }
}
