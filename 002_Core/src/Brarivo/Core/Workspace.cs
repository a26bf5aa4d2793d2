using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brarivo.Core;

/// <summary>
/// One workspace file: projects, schedule items, members, templates and snapshots. Extra keeps
/// unknown JSON members, as in ReportTemplate.
/// </summary>
public sealed class Workspace
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "新しいワークスペース";
    public int FormatVersion { get; set; } = 1;
    public List<Project> Projects { get; set; } = [];
    public List<ScheduleItem> ScheduleItems { get; set; } = [];
    public List<Member> Members { get; set; } = [];
    public List<ViewTemplate> ViewTemplates { get; set; } = [];
    public List<StylePreset> StylePresets { get; set; } = [];
    public List<ReportTemplate> ReportTemplates { get; set; } = [];
    public List<Snapshot> Snapshots { get; set; } = [];
    public List<TimelineProfile> TimelineProfiles { get; set; } = [];
    public List<ActionPlan> ActionPlans { get; set; } = [];
    public List<ActionEvent> ActionEvents { get; set; } = [];
    public List<PlanRelation> PlanRelations { get; set; } = [];
    public List<CalendarTemplate> CalendarTemplates { get; set; } = [];
    public List<Slide> Slides { get; set; } = [];
    public List<MemoDocument> Memos { get; set; } = [];
    public BarChartSettings BarChartSettings { get; set; } = new();
    public Guid? BaselineSnapshotId { get; set; }
    public WorkspaceSettings Settings { get; set; } = new();
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

/// <summary>What the preset library reads to tell whether a preset is in use; Extra keeps the other JSON members.</summary>
public sealed class CalendarTemplate { public Guid? ReportTemplateId { get; set; } [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new(); }
public sealed class Slide { public Guid? ReportTemplateId { get; set; } [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new(); }
public sealed class MemoDocument { public Guid? StyleId { get; set; } [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new(); }
public sealed class BarChartSettings { public Guid? StylePresetId { get; set; } [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new(); }

public sealed class Project
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public string Color { get; set; } = "#357C80";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today;
    public int SortOrder { get; set; }
    public bool IsArchived { get; set; }
}

public sealed class Member
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    public string Department { get; set; } = "";
    public string Team { get; set; } = "";
    public string Color { get; set; } = "#357C80";
    /// <summary>
    /// An archived member is no longer offered as an assignee, but existing assignments keep it.
    /// </summary>
    public bool IsArchived { get; set; }
}

/// <summary>
/// A task, group or symbol on the schedule. Groups are items of Type Group; Extra keeps unknown
/// JSON members.
/// </summary>
public sealed class ScheduleItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ProjectId { get; set; }
    public Guid? ParentId { get; set; }
    public string Name { get; set; } = "";
    public ItemType Type { get; set; }
    public ItemStatus Status { get; set; }
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today;
    public int Progress { get; set; }
    public List<Guid> AssigneeIds { get; set; } = [];
    public string Category { get; set; } = "";
    public string Department { get; set; } = "";
    public string Team { get; set; } = "";
    public string Process { get; set; } = "";
    public string IssueCategory { get; set; } = "";
    public string Priority { get; set; } = "";
    public List<string> Tags { get; set; } = [];
    public List<Guid> PredecessorIds { get; set; } = [];
    public Guid? StylePresetId { get; set; }
    public bool IsImportant { get; set; }
    public bool IsReportVisible { get; set; } = true;
    public bool IsExternalVisible { get; set; }
    public string Memo { get; set; } = "";
    public string ChangeReason { get; set; } = "";
    public string Deliverable { get; set; } = "";
    public Dictionary<string, string> CustomFields { get; set; } = [];
    public int SortOrder { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    [JsonExtensionData] public Dictionary<string, JsonElement> Extra { get; set; } = new();
}

/// <summary>
/// A saved view: grouping, range, scale, filters, columns and the templates used for output.
/// </summary>
public sealed class ViewTemplate
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "全体日程";
    public string Description { get; set; } = "";
    public GroupAxis GroupBy1 { get; set; } = GroupAxis.Project;
    public GroupAxis GroupBy2 { get; set; } = GroupAxis.None;
    public string Sort { get; set; } = "構造順";
    /// <summary>
    /// How many group levels get a heading row, 1 to 20.
    /// </summary>
    public int HierarchyDepth { get; set; } = 20;
    public DateTime DisplayStart { get; set; } = DateTime.Today;
    public DateTime DisplayEnd { get; set; } = DateTime.Today.AddMonths(3);
    public TimeScale TimeScale { get; set; } = TimeScale.Mixed;
    public Guid? TimelineProfileId { get; set; }
    public Guid? StylePresetId { get; set; }
    public Guid? ReportTemplateId { get; set; }
    public PaginationPolicy? PaginationPolicy { get; set; }
    public List<Guid> TargetProjects { get; set; } = [];
    public List<Guid> TargetMembers { get; set; } = [];
    /// <summary>
    /// The task grid's column keys in the grid's order; Project is left out, and member views insert
    /// it at position 1.
    /// </summary>
    public List<string> VisibleColumns { get; set; } = ["Name", "Assignee", "Category", "Start", "End", "Progress", "Important", "Tags"];
    public ViewFilter Filters { get; set; } = new();
    public bool IsFavorite { get; set; }
    public bool ShowMilestone { get; set; } = true;
    public bool ShowLateTask { get; set; } = true;
    public bool ShowToday { get; set; } = true;
    public bool ShowSnapshot { get; set; }
    // Members of the older template page (ShowTemplatePage's TemplateEditor): list order, an own
    // Gantt preset, the report logo and the preview's display options.
    public int DisplayOrder { get; set; }
    public StylePreset? GanttPreset { get; set; }
    public LogoSettings? Logo { get; set; }
    public bool ShowCalendar { get; set; }
    public bool ShowAssigneeLanes { get; set; }
    /// <summary>Label prefix symbols by item type name.</summary>
    public Dictionary<string, string> Icons { get; set; } = [];
    public GanttVisualSettings? Gantt { get; set; }
    public TemplateSections Sections { get; set; } = new();
    public double LaneListWidthMm { get; set; } = 50;
    /// <summary>A fresh template with the defaults, as the template page creates and resets one.</summary>
    public static ViewTemplate DefaultA4() => new();
}

public enum LogoMode { ProductOnly, ProductWithBrarivo, ProductWithCustom, CustomWithBrarivo, CustomOnly }

public sealed class LogoSettings
{
    public LogoMode Mode { get; set; }
    public bool UseCustom { get; set; }
    public string? CustomPath { get; set; }
    public static LogoSettings Default => new();
}

public sealed class GanttVisualSettings
{
    public static GanttVisualSettings LegacyDefaults => new();
}

public sealed class TemplateSections
{
    public bool GanttAssignmentTable { get; set; }
}

public sealed class ViewFilter
{
    public string Search { get; set; } = "";
    public string Category { get; set; } = "";
    public string Tag { get; set; } = "";
    public string Department { get; set; } = "";
    public string IssueCategory { get; set; } = "";
    public ItemStatus? Status { get; set; }
    public bool ImportantOnly { get; set; }
    public bool MilestoneOnly { get; set; }
    public bool ReportOnly { get; set; }
    public bool ExternalOnly { get; set; }
    public bool LateOnly { get; set; }
}
