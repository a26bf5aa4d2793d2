/*
 * Immutable record holding one schedule line's label, depth, color, dates and progress.
 */
namespace Brarivo.Core;
public sealed record ScheduleRow(string Key, string Label, ScheduleItem? Item, string ProjectName, string Assignees, int Depth, bool IsHeading, string Color, DateTime Start, DateTime End, int Progress);
