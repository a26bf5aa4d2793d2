/*
 * Builds, resolves and validates timeline profiles, then turns a profile into concrete date spans
 * and header text. Resolve finds the stored profile a view names or converts the view's legacy
 * TimeScale. ResolveView uses an optional DisplayRange to replace the view's dates. Calculate
 * validates the profile and cuts [start, endExclusive) into spans, one per segment that still
 * falls inside the range. The header generator labels axis cells and merges neighbours into upper
 * spans, and the mapper hands date↔X conversion to the axis.
 */
using System.IO;
using System.Text.Json.Serialization;

namespace Brarivo.Core;
public static class TimelineProfileService
{
    /// <summary>
    /// Mixed becomes the day→week→month preset. Any other scale becomes one run-to-end segment
    /// whose TimelineScaleType is a direct numeric cast of the TimeScale value, with Year cast
    /// through the Mixed value.
    /// </summary>
    public static TimelineProfile FromLegacy(TimeScale scale) => new()
    {
        Name = "既存時間軸",
        AnchorMode = AnchorMode.ViewStartDate,
        Segments = scale switch
        {
            TimeScale.Mixed =>
            [
                Segment(TimelineScaleType.Day, 14, DurationUnit.Day),
                Segment(TimelineScaleType.Week, 10, DurationUnit.Week),
                Segment(TimelineScaleType.Month, 1, DurationUnit.Month, true)
            ],
            _ => [Segment((TimelineScaleType)(scale == TimeScale.Year ? TimeScale.Mixed : scale), 1, DurationUnit.Day, true)]
        }
    };
    /// <summary>
    /// Column width is 28, 40 or 56 for Day, Week and Month and 72 otherwise, and WidthWeight grows
    /// by 0.3 per step of the scale's numeric value.
    /// </summary>
    public static TimelineSegment Segment(TimelineScaleType scale, int value, DurationUnit unit, bool until = false) => new() { ScaleType = scale, DurationValue = value, DurationUnit = unit, IsUntilEnd = until, ColumnWidth = scale switch { TimelineScaleType.Day => 28, TimelineScaleType.Week => 40, TimelineScaleType.Month => 56, _ => 72 }, WidthWeight = 1 + ((int)scale) * .3 };
    /// <summary>
    /// Each call builds new objects with fresh Ids from the Id initializer. Only the long-range
    /// preset fixes a DisplayRange of 5 years.
    /// </summary>
    public static List<TimelineProfile> Presets() =>
    [
        new() { Name = "詳細工程", Segments = [Segment(TimelineScaleType.Day, 14, DurationUnit.Day), Segment(TimelineScaleType.Week, 10, DurationUnit.Week), Segment(TimelineScaleType.Month, 1, DurationUnit.Month, true)] },
        new() { Name = "中期計画", Segments = [Segment(TimelineScaleType.Week, 12, DurationUnit.Week), Segment(TimelineScaleType.Month, 1, DurationUnit.Month, true)] },
        new() { Name = "長期計画", DisplayRange = new() { Value = 5, Unit = DurationUnit.Year }, Segments = [Segment(TimelineScaleType.Month, 12, DurationUnit.Month), Segment(TimelineScaleType.Year, 1, DurationUnit.Year, true)] },
        new() { Name = "全期間月表示", Segments = [Segment(TimelineScaleType.Month, 1, DurationUnit.Month, true)] },
        new() { Name = "全期間週表示", Segments = [Segment(TimelineScaleType.Week, 1, DurationUnit.Week, true)] }
    ];
    /// <summary>
    /// A view with no profile id falls back to FromLegacy, but an id that matches no stored profile
    /// throws rather than falling back.
    /// </summary>
    public static TimelineProfile Resolve(Workspace w, ViewTemplate v) => v.TimelineProfileId is { } id ? w.TimelineProfiles.FirstOrDefault(p => p.Id == id) ?? throw new InvalidDataException("時間軸プロファイルがありません。") : FromLegacy(v.TimeScale);
    /// <summary>
    /// Any mode other than Today or CustomReferenceDate anchors on the view start, and every branch
    /// drops the time of day.
    /// </summary>
    public static DateTime Anchor(TimelineProfile p, DateTime viewStart, DateTime today) => p.AnchorMode switch { AnchorMode.Today => today.Date, AnchorMode.CustomReferenceDate => p.CustomReferenceDate.Date, _ => viewStart.Date };
    /// <summary>
    /// Without a DisplayRange the same view object is returned. Otherwise the end is inclusive, one
    /// day before anchor plus range, so a 12-month range anchored on a month's 1st ends on the last
    /// day of the month before, a year later.
    /// </summary>
    public static ViewTemplate ResolveView(Workspace w, ViewTemplate v, DateTime today) { var p = Resolve(w, v); if (p.DisplayRange == null) return v; var c = WorkspaceFile.Clone(v); c.DisplayStart = Anchor(p, v.DisplayStart, today); c.DisplayEnd = p.DisplayRange.AddTo(c.DisplayStart).AddDays(-1); WorkspaceFile.CheckDates(c.DisplayStart, c.DisplayEnd); return c; }
    public static void Validate(TimelineProfile p)
    {
        WorkspaceFile.CheckName(p.Name);
        // WeekStart may only be Sunday or Monday, and a profile needs between 1 and 32 segments.
        if (p.Id == Guid.Empty || !Enum.IsDefined(p.AnchorMode) || !Enum.IsDefined(p.WidthMode) || p.WeekStart is not (DayOfWeek.Sunday or DayOfWeek.Monday) || p.Segments is not { Count: >= 1 and <= 32 })
            throw new InvalidDataException("時間軸設定が不正です。");
        // Passing the same date twice checks only that the custom reference date lies in the
        // allowed range.
        WorkspaceFile.CheckDates(p.CustomReferenceDate, p.CustomReferenceDate);
        if (p.DisplayRange is { } r && (r.Value is < 1 or > 1000 || !Enum.IsDefined(r.Unit)))
            throw new InvalidDataException("全体表示期間は1〜1000で指定してください。");
        if (p.DisplayRange is { } fixedRange)
        {
            // The real view start is not known here, so modes other than the custom date are
            // checked against today.
            var anchor = p.AnchorMode == AnchorMode.CustomReferenceDate ? p.CustomReferenceDate : DateTime.Today;
            // AddTo can pass DateTime's limits and throw ArgumentOutOfRangeException; that is
            // turned into the same InvalidDataException type used by the other checks.
            try { WorkspaceFile.CheckDates(anchor, fixedRange.AddTo(anchor).AddDays(-1)); }
            catch (ArgumentOutOfRangeException) { throw new InvalidDataException("全体表示期間が日付範囲を超えています。"); }
        }
        // Scales may repeat but never step back, so Day, Day, Week passes and Week, Day fails.
        for (var i = 0; i < p.Segments.Count; i++) { var s = p.Segments[i]; if (!Enum.IsDefined(s.ScaleType) || !Enum.IsDefined(s.DurationUnit) || s.DurationValue is < 1 or > 1000 || !double.IsFinite(s.ColumnWidth) || s.ColumnWidth is < 8 or > 500 || !double.IsFinite(s.WidthWeight) || s.WidthWeight <= 0 || s.WidthWeight > 100 || s.IsUntilEnd && i != p.Segments.Count - 1 || i > 0 && s.ScaleType < p.Segments[i - 1].ScaleType) throw new InvalidDataException("区間は日→週→月→年の順、期間1〜1000、幅8〜500、比率0超〜100で指定してください。表示終了までは最終区間だけに設定できます。"); }
    }
}
/// <summary>
/// Start is inclusive and EndExclusive is not.
/// </summary>
public sealed record ActualTimelineSegment(DateTime Start, DateTime EndExclusive, TimelineSegment Setting);
public static class TimelineRangeCalculator
{
    /// <summary>
    /// Unlike ResolveView, this does not change start or endExclusive. It throws
    /// InvalidDataException for an invalid profile or an out-of-range duration.
    /// </summary>
    public static List<ActualTimelineSegment> Calculate(TimelineProfile profile, DateTime start, DateTime endExclusive, DateTime today, DateTime? anchorDate = null)
    {
        TimelineProfileService.Validate(profile);
        // The cursor starts at the anchor, which can lie before or after start.
        var r = new List<ActualTimelineSegment>(); var cursor = anchorDate ?? TimelineProfileService.Anchor(profile, start, today);
        // Each segment ends its duration after the cursor, or at endExclusive if it runs to the
        // end. The first span always begins at start and later ones at the later of cursor and
        // start. Spans are cut at endExclusive and empty ones dropped. With the anchor at start
        // and a 200-day range, Day 14 gives days 0–14, Week 10 gives 14–84, and Month until end
        // gives 84–200.
        for (var i = 0; i < profile.Segments.Count; i++) { var s = profile.Segments[i]; DateTime end; try { end = s.IsUntilEnd ? endExclusive : new TimelineDuration { Value = s.DurationValue, Unit = s.DurationUnit }.AddTo(cursor); } catch (ArgumentOutOfRangeException) { throw new InvalidDataException("時間軸の期間が日付範囲を超えています。"); } var from = i == 0 ? start : cursor > start ? cursor : start; var to = end < endExclusive ? end : endExclusive; if (to > from) r.Add(new(from, to, s)); cursor = end; if (cursor >= endExclusive) break; }
        // Every call returns at least one span. Any part of the range that no segment covers,
        // including a range that ends before the anchor's first cut, takes the last segment's
        // setting.
        if (r.Count == 0) r.Add(new(start, endExclusive, profile.Segments[^1])); else if (r[^1].EndExclusive < endExclusive) r.Add(new(r[^1].EndExclusive, endExclusive, profile.Segments[^1]));
        return r;
    }
}
public static class TimelineHeaderGenerator
{
    /// <summary>
    /// Week labels are the week's start date followed by 週; any scale other than Day, Week and
    /// Month shows only the year.
    /// </summary>
    public static string Label(DateTime date, TimelineScaleType scale) => scale switch { TimelineScaleType.Day => date.ToString("M/d"), TimelineScaleType.Week => date.ToString("M/d") + "週", TimelineScaleType.Month => date.ToString("yyyy年M月"), _ => date.ToString("yyyy年") };
    /// <summary>
    /// Month and Year cells group under a year heading, and other scales group under year and
    /// month.
    /// </summary>
    public static string Upper(AxisCell cell) => cell.Scale is TimeScale.Month or TimeScale.Year ? cell.Start.ToString("yyyy年") : cell.Start.ToString("yyyy年M月");
    public static string Lower(AxisCell cell) => cell.Scale == TimeScale.Month ? cell.Start.ToString("M月") : cell.Label;
    /// <summary>
    /// Only neighbouring cells with the same upper label merge. Three 28-wide day cells at X 0, 28
    /// and 56 in one month give (0, 84, label), and a label that returns later starts a new span.
    /// </summary>
    public static IEnumerable<(double X, double Width, string Label)> UpperSpans(TimelineAxis axis)
    { for (var i = 0; i < axis.Cells.Count;) { var last = i; var label = Upper(axis.Cells[i]); while (last + 1 < axis.Cells.Count && Upper(axis.Cells[last + 1]) == label) last++; yield return (axis.Cells[i].X, axis.Cells[last].X + axis.Cells[last].Width - axis.Cells[i].X, label); i = last + 1; } }
}
/// <summary>
/// A thin wrapper that hands every date↔X conversion to the TimelineAxis it was built with.
/// </summary>
public sealed class TimelineCoordinateMapper
{
    private readonly TimelineAxis axis; public TimelineCoordinateMapper(TimelineAxis axis) { this.axis = axis; } public double ToX(DateTime date) => axis.ToX(date); public DateTime ToDate(double x) => axis.ToDate(x);
}
