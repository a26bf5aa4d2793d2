/*
 * Holds the settings for one report run: title, date, which sections to include, and per-block
 * pagination overrides looked up through BlockKey.
 */
namespace Brarivo.Core;

public sealed class ReportOptions
{
    public Guid? SnapshotId { get; set; }
    public string Title { get; set; } = "日程報告";
    public DateTime Date { get; set; } = DateTime.Today;
    public bool Summary { get; set; } = true;
    public bool Schedule { get; set; } = true;
    public bool Milestones { get; set; } = true;
    public bool ProjectProgress { get; set; } = false;
    public bool Changes { get; set; } = false;
    public bool Risks { get; set; } = false;
    public bool Resources { get; set; } = false;
    public bool Notes { get; set; } = false;
    public bool ImportantOnly { get; set; } = false;
    public bool Overlay { get; set; } = false;
    public Dictionary<string, PaginationPolicy> BlockPolicies { get; set; } = [];
    /// <summary>
    /// The Guid prints in its default hyphenated form followed by "/" and the title, so two blocks
    /// with the same title in one view share one BlockPolicies entry.
    /// </summary>
    public static string BlockKey(Guid viewId, string title) => viewId + "/" + title;
}
