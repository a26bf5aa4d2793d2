/*
 * Tests how a workspace view becomes report slides and a PowerPoint file. ReportEngine builds
 * slides from a view, a report template and ReportOptions. ReportPaginator and ReportLayoutEngine
 * decide rows per page and row height, and TimelineAxis maps dates to x positions. StyleEngine
 * picks presets, and PowerPointWriter packs the slides into a zip package. Sample data is built
 * for a fixed day, so counts and dates stay the same between runs.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Brarivo.Core;

namespace Brarivo.Core.Tests;

public class ReportTests
{
    /// <summary>
    /// Date is set before the callback runs, so a test can still override it.
    /// </summary>
    static ReportOptions Options(Action<ReportOptions>? set = null) { var o = new ReportOptions { Date = Sample.Today }; set?.Invoke(o); return o; }
    /// <summary>
    /// Every report here uses the first view template and the first report template.
    /// </summary>
    static List<ReportSlide> Build(Workspace w, ReportOptions o) => ReportEngine.Build(w, w.ViewTemplates[0], w.ReportTemplates[0], o);

    [Fact]
    public void BuildGivesSummaryScheduleAndMilestoneSlides()
    {
        var w = Sample.Create(); var slides = Build(w, Options());
        // Default options give three slides in this order: summary, schedule, milestones.
        Assert.Equal(["全体サマリー", "日程", "主要マイルストーン"], slides.Select(s => s.Title));
        // The sample data puts 27 items across 3 projects on the summary.
        Assert.Contains(slides[0].Shapes, x => x.Text == "対象: 27件 / 3プロジェクト");
        Assert.All(slides, s => Assert.Equal((960d, 540d), (s.Width, s.Height)));
        // The milestone slide names every Milestone and ManufacturingStart item but no plain task.
        Assert.All(w.ScheduleItems.Where(i => i.Type is ItemType.Milestone or ItemType.ManufacturingStart), i => Assert.Contains(slides[2].Shapes, x => x.Text == i.Name));
        Assert.DoesNotContain(slides[2].Shapes, x => x.Text == w.ScheduleItems.First(i => i.Type == ItemType.Task).Name);
    }

    [Theory]
    [InlineData(SplitDirection.Rows)]
    [InlineData(SplitDirection.Timeline)]
    public void ScheduleSplitsOverItsBlockPageCount(SplitDirection direction)
    {
        var w = Sample.Create();
        // The policy is keyed by view id and block name. It forces exactly 3 pages and lets groups
        // split across them.
        var slides = Build(w, Options(o => { o.Summary = o.Milestones = false; o.BlockPolicies[ReportOptions.BlockKey(w.ViewTemplates[0].Id, "日程")] = new() { PageMode = PageMode.FixedPageCount, PageCount = 3, KeepGroupsTogether = false, SplitDirection = direction }; }));
        Assert.Equal([1, 2, 3], slides.Select(s => s.BlockPageNumber)); Assert.All(slides, s => Assert.Equal(3, s.BlockPageCount));
        Assert.Single(slides.Select(s => s.BlockId).Distinct());
        var axes = slides.Select(s => s.Timeline!).ToList();
        // A Rows split shares one axis object across all pages. A Timeline split gives adjacent
        // date ranges, where each page's EndExclusive is the next page's Start.
        if (direction == SplitDirection.Rows) Assert.All(axes, a => Assert.Same(axes[0], a));
        else { Assert.Equal(axes[0].EndExclusive, axes[1].Start); Assert.Equal(axes[1].EndExclusive, axes[2].Start); }
    }

    [Fact]
    public void ImportantOnlyHoldsWhenTheBlockProfileChangesTheRange()
    {
        // Preset 2 is anchored on the view start and added to the workspace, so the block policy
        // can select it by id.
        var w = Sample.Create(); var p = TimelineProfileService.Presets()[2]; p.AnchorMode = AnchorMode.ViewStartDate; w.TimelineProfiles.Add(p);
        var slides = Build(w, Options(o => { o.Summary = o.Milestones = false; o.ImportantOnly = true; o.BlockPolicies[ReportOptions.BlockKey(w.ViewTemplates[0].Id, "日程")] = new() { UseViewTimelineProfile = false, TimelineProfileId = p.Id, PageMode = PageMode.FitToOne }; }));
        var texts = slides.SelectMany(s => s.Shapes).Select(x => x.Text).ToList();
        Assert.Contains(w.ScheduleItems.First(i => i.Type == ItemType.Task && i.IsImportant).Name, texts);
        Assert.DoesNotContain(w.ScheduleItems.First(i => i.Type == ItemType.Task && !i.IsImportant).Name, texts);
    }

    [Fact]
    public void ChangesNeedABaselineAndListTheDiffs()
    {
        var w = Sample.Create(); var o = Options(o => { o.Summary = o.Schedule = o.Milestones = false; o.Changes = true; });
        // A changes slide without a baseline snapshot is refused. After a baseline is captured and
        // a task's start is moved 2 days, exactly one changes slide lists that task's start
        // change.
        Assert.Throws<InvalidDataException>(() => Build(w, o));
        var s = ComparisonEngine.Capture(w, "基準", "", ""); w.Snapshots.Add(s); w.BaselineSnapshotId = s.Id;
        var t = w.ScheduleItems.First(i => i.Type == ItemType.Task); t.StartDate = t.StartDate.AddDays(2);
        var slide = Assert.Single(Build(w, o));
        Assert.Equal("変更点", slide.Title); Assert.Contains(slide.Shapes, x => x.Text.StartsWith($"{t.Name} / 開始変更"));
    }

    [Fact]
    public void BuildBatchGivesTheSlidesOfEachView()
    {
        var w = Sample.Create(); var views = w.ViewTemplates.Take(2).ToList();
        var slides = ReportEngine.BuildBatch(w, views, w.ReportTemplates[0], Options(o => o.Title = "週報"));
        // Each view yields three slides, and each BlockName begins with the view name before " /
        // ".
        Assert.Equal(views.SelectMany(v => Enumerable.Repeat(v.Name, 3)), slides.Select(s => s.BlockName.Split(" / ")[0]));
        // Slide 3 is the second view's summary. Its heading joins the report title, the view name
        // and the slide title with " / ".
        Assert.Contains(slides[3].Shapes, x => x.Text == $"週報 / {views[1].Name} / 全体サマリー");
    }

    [Fact]
    public void ReportsWithNothingToShowAreRefused()
    {
        var w = Sample.Create();
        // Turning every section off, or passing no views, leaves nothing to show and throws.
        Assert.Throws<InvalidDataException>(() => Build(w, Options(o => o.Summary = o.Schedule = o.Milestones = false)));
        Assert.Throws<InvalidDataException>(() => ReportEngine.BuildBatch(w, [], w.ReportTemplates[0], Options()));
    }

    [Fact]
    public void PowerPointPackageHasOneParsableSlidePartPerSlide()
    {
        var slides = Build(Sample.Create(), Options()); var path = Path.Combine(Sample.TempDir(), "r.pptx");
        PowerPointWriter.Write(path, slides);
        using var zip = ZipFile.OpenRead(path);
        // Every zip entry must load as XML, and there must be one slide part per slide.
        foreach (var e in zip.Entries) { using var stream = e.Open(); XDocument.Load(stream); }
        Assert.Equal(slides.Count, zip.Entries.Count(e => Regex.IsMatch(e.FullName, @"^ppt/slides/slide\d+\.xml$")));
        // Giving one slide a different width makes the sizes mixed, which the writer refuses. An
        // empty slide list is refused too.
        slides[1].Width = 720;
        Assert.Throws<InvalidDataException>(() => PowerPointWriter.Write(path, slides));
        Assert.Throws<InvalidDataException>(() => PowerPointWriter.Write(path, []));
    }

    [Fact]
    public void AxisFromAPresetFollowsItsSegments()
    {
        // Preset 0 gives 14 day cells, then week cells, ending in month cells. Boundaries holds
        // the x of the first week cell and the first month cell.
        var p = TimelineProfileService.Presets()[0]; p.AnchorMode = AnchorMode.ViewStartDate;
        var a = new TimelineAxis(new(2026, 5, 1), new(2026, 9, 30), p, 900, Sample.Today);
        Assert.All(a.Cells.Take(14), c => Assert.Equal(TimeScale.Day, c.Scale));
        Assert.Equal((TimeScale.Week, TimeScale.Month), (a.Cells[14].Scale, a.Cells[^1].Scale));
        Assert.Equal([a.Cells[14].X, a.Cells.First(c => c.Scale == TimeScale.Month).X], a.Boundaries);
        // The end is exclusive, so 30 Sep gives 1 Oct, and Width equals the right edge of the last
        // cell. ToDate(ToX(d)) must return d.
        Assert.Equal((new DateTime(2026, 10, 1), a.Cells[^1].X + a.Cells[^1].Width), (a.EndExclusive, a.Width));
        var d = new DateTime(2026, 7, 20); Assert.Equal(d, a.ToDate(a.ToX(d)));
    }

    [Theory]
    [InlineData(ScaleWidthMode.Fixed, 30 * 28)]
    [InlineData(ScaleWidthMode.AutoFit, 900)]
    [InlineData(ScaleWidthMode.Weighted, 900)]
    public void FitAndWeightedModesStretchToTheAvailableWidth(ScaleWidthMode mode, double width)
    {
        // There is one day segment over 1–30 May, which is 30 cells. Fixed mode gives 30 × 28 =
        // 840, while AutoFit and Weighted stretch to the 900 available.
        var p = new TimelineProfile { Name = "日", AnchorMode = AnchorMode.ViewStartDate, WidthMode = mode, Segments = [TimelineProfileService.Segment(TimelineScaleType.Day, 1, DurationUnit.Day, true)] };
        Assert.Equal(width, new TimelineAxis(new(2026, 5, 1), new(2026, 5, 30), p, 900).Width, 6);
    }

    [Fact]
    public void ContinueKeepsThePitchAndSliceKeepsTheScale()
    {
        var p = TimelineProfileService.Presets()[3]; var d = new DateTime(2026, 6, 10);
        var a = new TimelineAxis(new(2026, 5, 1), new(2026, 7, 31), p, 600, Sample.Today);
        // Continue widens the range to 1 Mar–30 Sep and keeps a's cell width. Starting two months
        // earlier shifts 10 Jun right by exactly two cell widths.
        var c = TimelineAxis.Continue(a, p, new(2026, 3, 1), new(2026, 9, 30));
        Assert.Equal((new DateTime(2026, 3, 1), new DateTime(2026, 10, 1)), (c.Start, c.EndExclusive));
        Assert.All(c.Cells, x => Assert.Equal(a.Cells[0].Width, x.Width, 6));
        Assert.Equal(a.ToX(d) + 2 * a.Cells[0].Width, c.ToX(d), 6);
        // Slice keeps May and June as 2 cells starting at x 0, with the width passed in. Positions
        // keep the continued axis's scale, measured from the slice start.
        var s = TimelineAxis.Slice(c, new(2026, 5, 1), new(2026, 7, 1), 300);
        Assert.Equal((2, 0d, 300d), (s.Cells.Count, s.Cells[0].X, s.Width));
        Assert.Equal(c.ToX(d) - c.ToX(new(2026, 5, 1)), s.ToX(d), 6);
    }

    [Fact]
    public void PaginatorKeepsGroupsWholeAndFillsEveryPage()
    {
        var w = Sample.Create(); var rows = ViewEngine.Build(w, w.ViewTemplates[0], Sample.Today);
        // With groups kept whole, 3 pages each hold 10 rows and begin with a heading.
        Assert.All(ReportPaginator.Split(rows, 3, true), p => { Assert.Equal(10, p.Length); Assert.True(p[0].IsHeading); });
        // A loose split keeps every row in order and spreads them over 4 pages of 7 or 8 rows.
        var loose = ReportPaginator.Split(rows, 4, false);
        Assert.Equal(rows, loose.SelectMany(p => p)); Assert.All(loose, p => Assert.InRange(p.Length, 7, 8));
        // Empty input still yields the requested 5 pages.
        Assert.Equal(5, ReportPaginator.Split([], 5, true).Count);
    }

    [Fact]
    public void LayoutShrinksRowsToFitAndWarnsBelowTheMinimum()
    {
        var t = new ReportTemplate(); var p = new PaginationPolicy(); var profile = new TimelineProfile();
        // Ten rows fit at a row height of 24 and font size 12 with no warning. A hundred rows
        // shrink to 3.3 and bring a warning that suggests 8 or more pages.
        var fit = ReportLayoutEngine.Calculate(10, 960, 540, t, p, profile, 10);
        Assert.Equal((24d, 12d, ""), (fit.RowHeight, fit.FontSize, fit.Warning));
        var tight = ReportLayoutEngine.Calculate(100, 960, 540, t, p, profile, 100);
        Assert.Equal(3.3, tight.RowHeight, 6); Assert.Contains("8ページ以上", tight.Warning);
        Assert.Equal(4, ReportLayoutEngine.RecommendedCount(40, 540, p));
    }

    [Fact]
    public void StyleResolvesTheItemPresetBeforeTheViewPreset()
    {
        var w = Sample.Create(); var v = w.ViewTemplates[0]; var item = w.ScheduleItems[1];
        // With no item preset, the first workspace preset is resolved. An item preset wins, and an
        // unknown id falls back to a built-in preset found by name without throwing.
        Assert.Same(w.StylePresets[0], StyleEngine.Resolve(w, item, v));
        item.StylePresetId = w.StylePresets[2].Id; Assert.Same(w.StylePresets[2], StyleEngine.Resolve(w, item, v));
        item.StylePresetId = Guid.NewGuid(); Assert.Equal("Planvy標準", StyleEngine.Resolve(w, item, v).Name);
        // A default preset draws a Milestone as Diamond. A ManufacturingStart item keeps its own
        // shape even when the preset says Rectangle.
        Assert.Equal(("Diamond", "ManufacturingStart"), (StyleEngine.Shape(new(), ItemType.Milestone), StyleEngine.Shape(new() { Shape = "Rectangle" }, ItemType.ManufacturingStart)));
    }

    [Theory]
    [InlineData("shape")]
    [InlineData("fill")]
    [InlineData("font size")]
    [InlineData("widths")]
    public void StyleValidateRefusesValuesOutsideItsRules(string fault)
    {
        // Defaults pass first, so only the single mutation below can cause the throw. The lambda
        // validates both objects, so whichever one was broken throws.
        var s = new StylePreset(); var r = new ReportTemplate(); StyleEngine.Validate(s); StyleEngine.Validate(r);
        switch (fault) { case "shape": s.Shape = "Star"; break; case "fill": s.Fill = "red"; break; case "font size": s.FontSize = 30; break; default: r.GanttWidth = .7; break; }
        Assert.Throws<InvalidDataException>(() => { StyleEngine.Validate(s); StyleEngine.Validate(r); });
    }
}
