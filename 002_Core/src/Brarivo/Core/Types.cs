/*
 * Declares the enumerations shared across the core namespace for item kinds, statuses, grouping,
 * time scales, licensing, paging and density. A default-initialized field of any of these types
 * takes its first listed member, such as ItemType.Task, LicenseState.Free or PageMode.FitToOne.
 */
namespace Brarivo.Core;
public enum ItemType { Task, Milestone, Event, PeriodEvent, Phase, ManufacturingStart, Group, Custom }
public enum ItemStatus { NotStarted, InProgress, Complete, OnHold }
public enum GroupAxis { Project, Member, Category, IssueCategory, None, Department, Team }
public enum TimeScale { Day, Week, Month, Mixed, Year }
public enum DurationUnit { Day, Week, Month, Year }
public enum AnchorMode { Today, ViewStartDate, CustomReferenceDate }
public enum TimelineScaleType { Day, Week, Month, Year }
public enum ScaleWidthMode { Fixed, AutoFit, Weighted }
public enum SplitDirection { Rows, Timeline }
public enum Feature { BasicSchedule, ProjectView, PersonView, PdfExport, PngExport, PowerPointExport, CustomViewTemplate, CustomStylePreset, Snapshot, Baseline, ScheduleCompare, CustomReportTemplate, AdvancedFilter, CustomField, BatchExport }
public enum LicenseState { Free, Trial, Pro, Invalid }
public enum PageMode { FitToOne, FixedPageCount, Auto }
public enum ReportDensity { Auto, Comfortable, Standard, Compact, Dense }
public enum UiDensity { Comfortable, Compact, Dense }
