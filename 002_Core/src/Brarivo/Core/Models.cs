/*
 * Plain data classes for saved report templates, style presets, snapshots and workspace settings,
 * read and written with System.Text.Json. Each class keeps an Extra dictionary marked with
 * JsonExtensionData, so JSON properties with no matching member are collected on read and written
 * back on save. SavedItem leaves Id and Name abstract, so each library type supplies its own
 * defaults.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brarivo.Core;

/// <summary>Common base of the saved libraries (report templates, style presets).</summary>
public abstract class SavedItem
{
    /// <summary>
    /// Both derived types initialize Id with Guid.NewGuid(), so every new instance gets a distinct
    /// id until deserialization overwrites it with the stored value.
    /// </summary>
    public abstract Guid Id { get; set; }
    public abstract string Name { get; set; }
    /// <summary>
    /// Has no initializer, so items start as not built-in.
    /// </summary>
    public bool IsBuiltIn { get; set; }
}

public sealed class ReportTemplate : SavedItem
{
    public override Guid Id { get; set; } = Guid.NewGuid();
    public override string Name { get; set; } = "週次報告";
    public bool Logo { get; set; } = false;
    public string SlideSize { get; set; } = "16:9";
    public string TitleArea { get; set; } = "Top";
    public string Header { get; set; } = "";
    /// <summary>
    /// The defaults 0.4 and 0.6 add up to 1, but nothing here keeps the two widths in step.
    /// </summary>
    public double TaskTableWidth { get; set; } = 0.4;
    public double GanttWidth { get; set; } = 0.6;
    public string Font { get; set; } = "Yu Gothic UI";
    public double FontSize { get; set; } = 12;
    public double RowHeight { get; set; } = 24;
    public bool Legend { get; set; } = true;
    public string Footer { get; set; } = "";
    public bool PageNumber { get; set; } = true;
    /// <summary>
    /// Each template gets its own PaginationPolicy instance, so editing one template's policy never
    /// changes another's.
    /// </summary>
    public PaginationPolicy PaginationPolicy { get; set; } = new();
    public Guid? PaginationLinkedPresetId { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class StylePreset : SavedItem
{
    public override Guid Id { get; set; } = Guid.NewGuid();
    public override string Name { get; set; } = "Planvy標準";
    public string Shape { get; set; } = "種別に従う";
    public string Fill { get; set; } = "#4F8C90";
    public bool UseProjectColor { get; set; } = true;
    public string Border { get; set; } = "#357C80";
    public string LineStyle { get; set; } = "Solid";
    public string StartMarker { get; set; } = "";
    public string EndMarker { get; set; } = "";
    public string Font { get; set; } = "Yu Gothic UI";
    public double FontSize { get; set; } = 12;
    public string TextColor { get; set; } = "#233444";
    public bool Bold { get; set; } = false;
    public string LabelPosition { get; set; } = "Inside";
    public string DatePosition { get; set; } = "None";
    public double BorderWidth { get; set; } = 1;
    public string Icon { get; set; } = "";
    public bool PowerPointVisible { get; set; } = true;
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class Snapshot
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Set once at construction in UTC; a deserialized snapshot keeps its stored time instead.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public string CreatedBy { get; set; } = "";
    public string Memo { get; set; } = "";
    /// <summary>
    /// The three lists are copied as whole lists, so a snapshot carries its own projects, schedule
    /// items and members.
    /// </summary>
    public List<Project> Projects { get; set; } = [];
    public List<ScheduleItem> ScheduleData { get; set; } = [];
    public List<Member> Members { get; set; } = [];
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

public sealed class WorkspaceSettings
{
    public ViewTemplate ActiveView { get; set; } = new();
    public Guid? SelectedItemId { get; set; }
    public List<Guid> ExpandedTreeIds { get; set; } = [];
    /// <summary>
    /// The empty collection expression creates a new empty Dictionary per settings object.
    /// </summary>
    public Dictionary<string, double> ColumnWidths { get; set; } = [];
    public int AutosaveSeconds { get; set; } = 60;
    /// <summary>
    /// Has no initializer, so it starts at the enum's zero value.
    /// </summary>
    public UiDensity UiDensity { get; set; }
    public Guid? ActiveActionPlanId { get; set; }
    public string? ActionPlanViewMode { get; set; }
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}
