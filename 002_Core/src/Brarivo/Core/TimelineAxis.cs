/*
 * Maps a date range onto horizontal positions as a row of axis cells, each one day, week, month or
 * year long with its own X and width. The public constructor cuts each segment from
 * TimelineRangeCalculator into calendar-aligned cells and then scales every position by one
 * factor. Continue grows an existing axis outward without moving its cells, and Slice cuts a
 * window from it. ToX and ToDate binary-search Cells, so they rely on the cells being contiguous
 * and in date order.
 */
namespace Brarivo.Core;

public sealed class TimelineAxis
{
    public DateTime Start { get; }
    public DateTime EndExclusive { get; }
    public double Width { get; }
    public TimelineAxis(DateTime start, DateTime end, TimeScale scale, double minimumWidth = 600)
        : this(start, end, TimelineProfileService.FromLegacy(scale), minimumWidth, DateTime.Today)
    { }
    public List<AxisCell> Cells { get; } = [];
    public List<double> Boundaries { get; } = [];
    public TimelineAxis(DateTime start, DateTime end, TimelineProfile profile, double availableWidth = 600, DateTime? today = null, DateTime? anchorDate = null)
    {
        // The end date is inclusive, so EndExclusive is the day after it; x sums the raw, unscaled
        // cell widths.
        WorkspaceFile.CheckDates(start,end); Start=start.Date; EndExclusive=end.Date.AddDays(1); double x=0;
        foreach(var seg in TimelineRangeCalculator.Calculate(profile,Start,EndExclusive,today ?? DateTime.Today,anchorDate))
        {
            // A boundary marks where one segment meets the next, at raw x; none is added before
            // the first cell.
            if(Cells.Count>0)Boundaries.Add(x);
            var cur=seg.Start; var s=seg.Setting;
            while(cur<seg.EndExclusive)
            {
                // gap is the number of days to the next week start: with a Monday start on a
                // Wednesday, (1-3+7)%7 = 5, and a gap of 0 means cur is already on a week start,
                // so the step is a full 7 days. Every step is cut back to the segment end, so the
                // last cell can be partial.
                int gap=((int)profile.WeekStart-(int)cur.DayOfWeek+7)%7; var next=s.ScaleType switch{
                 TimelineScaleType.Day=>cur.AddDays(1), TimelineScaleType.Week=>cur.AddDays(gap==0?7:gap), TimelineScaleType.Month=>new DateTime(cur.Year,cur.Month,1).AddMonths(1), _=>new DateTime(cur.Year,1,1).AddYears(1)
                }; if(next>seg.EndExclusive)next=seg.EndExclusive;
                // Weighted mode makes a cell 28 per unit of weight, rescaled below; other modes
                // use the segment's column width.
                double w=profile.WidthMode==ScaleWidthMode.Weighted?28*s.WidthWeight:s.ColumnWidth;
                Cells.Add(new AxisCell(cur,next,x,w,TimelineHeaderGenerator.Label(cur,s.ScaleType),s.ScaleType==TimelineScaleType.Year?TimeScale.Year:(TimeScale)s.ScaleType)); x+=w; cur=next;
            }
        }
        // Fit and weighted modes stretch the summed raw width x to availableWidth; for
        // example, 30 day cells of 20 give x = 600, so 900 available gives a factor of 1.5. Other
        // modes keep the factor at 1, and Width ends as x times that factor.
        Width=profile.WidthMode is ScaleWidthMode.AutoFit or ScaleWidthMode.Weighted ? availableWidth/x : 1; for(int i=0;i<Cells.Count;i++)Cells[i]=Cells[i]with{X=Cells[i].X*Width,Width=Cells[i].Width*Width};
        for(int i=0;i<Boundaries.Count;i++)Boundaries[i]*=Width; Width=x*Width; }
    /// <summary>保存済みのセル境界を継ぎ、必要な過去日・末日までは縦線間隔を固定して伸ばす。</summary>
    public static TimelineAxis Continue(TimelineAxis source,TimelineProfile profile,DateTime start,DateTime end){
        var cells=new List<AxisCell>();double prefix=0;
        if(start<source.Start){var before=new TimelineAxis(start,source.Start.AddDays(-1),new TimelineProfile{Name=profile.Name,WeekStart=profile.WeekStart,AnchorMode=AnchorMode.ViewStartDate,Segments=[new(){ScaleType=(TimelineScaleType)(source.Cells[0].Scale==TimeScale.Year?TimeScale.Mixed:source.Cells[0].Scale),IsUntilEnd=true,ColumnWidth=Math.Clamp(source.Cells[0].Width,8,500)}]},availableWidth:600);
         // factor makes the first prepended cell exactly as wide as the source's first cell, so
         // the grid spacing carries on; prefix is the prepended width that every source cell
         // shifts right by.
         double factor=source.Cells[0].Width/before.Cells[0].Width;cells.AddRange(before.Cells.Select(c=>c with{X=c.X*factor,Width=c.Width*factor}));prefix=before.Width*factor;}
        cells.AddRange(source.Cells.Select(c=>c with{X=c.X+prefix}));double width=prefix+source.Width;
        // end is inclusive, so the days from source.EndExclusive through end get cells of the last
        // cell's scale, placed after the current width and stretched the same way.
        if(end>=source.EndExclusive){var after=new TimelineAxis(source.EndExclusive,end,new TimelineProfile{Name=profile.Name,WeekStart=profile.WeekStart,AnchorMode=AnchorMode.ViewStartDate,Segments=[new(){ScaleType=(TimelineScaleType)(source.Cells[^1].Scale==TimeScale.Year?TimeScale.Mixed:source.Cells[^1].Scale),IsUntilEnd=true,ColumnWidth=Math.Clamp(source.Cells[^1].Width,8,500)}]},availableWidth:600);
            double factor=source.Cells[^1].Width/after.Cells[0].Width;cells.AddRange(after.Cells.Select(c=>c with{X=width+c.X*factor,Width=c.Width*factor}));width+=after.Width*factor;}
        // Only the source's own boundaries are kept, shifted by prefix; the added stretches bring
        // none.
        return new TimelineAxis(cells,source.Boundaries.Select(x=>x+prefix),width);
    }
    private TimelineAxis(List<AxisCell>cells,IEnumerable<double>boundaries,double width){Cells.AddRange(cells);Boundaries.AddRange(boundaries);Start=cells[0].Start;EndExclusive=cells[^1].EndExclusive;Width=width;}
    private TimelineAxis(TimelineAxis source,DateTime start,DateTime endExclusive,double sharedWidth){
        Start=start;EndExclusive=endExclusive;Width=sharedWidth;var origin=source.ToX(start);
        // Each overlapping cell is clipped to the window and placed through source.ToX, so a
        // partial cell keeps its proportional width; Width is the caller's sharedWidth, not the
        // clipped total.
        foreach(var c in source.Cells.Where(c=>c.EndExclusive>start&&c.Start<endExclusive)){var s=c.Start<start?start:c.Start;var e=c.EndExclusive>endExclusive?endExclusive:c.EndExclusive;Cells.Add(c with{Start=s,EndExclusive=e,X=source.ToX(s)-origin,Width=source.ToX(e)-source.ToX(s)});}
        foreach(var x in source.Boundaries.Where(x=>x>origin&&x<source.ToX(endExclusive)))Boundaries.Add(x-origin);
    }
    public static TimelineAxis Slice(TimelineAxis source,DateTime start,DateTime endExclusive,double sharedWidth)=>new(source,start,endExclusive,sharedWidth);

    public double ToX(DateTime date)
    {
        if(date<=Start)return 0;
        if(date>=EndExclusive)return Cells[^1].X+Cells[^1].Width;
        int lo=0,hi=Cells.Count-1;
        // Finds the first cell whose EndExclusive is after date.
        while(lo<hi){int mid=(lo+hi)/2;if(date>=Cells[mid].EndExclusive)lo=mid+1;else hi=mid;}
        var c=Cells[lo];
        // Linear within the cell: a 31-day month at X 100 with width 62 puts day 16 at 100 +
        // 15/31*62 = 130.
        return c.X+(date-c.Start).TotalDays/(c.EndExclusive-c.Start).TotalDays*c.Width;
    }
    public DateTime ToDate(double x)
    {
        // The tiny margin keeps an x at the right edge inside the last cell.
        x=Math.Clamp(x,0,Math.Max(0,Cells[^1].X+Cells[^1].Width-.000001));
        int lo=0,hi=Cells.Count-1;
        while(lo<hi){int mid=(lo+hi)/2;if(x>=Cells[mid].X+Cells[mid].Width)lo=mid+1;else hi=mid;}
        var c=Cells[lo];
        // Floor picks the whole day under x: a 7-day cell at X 0 with width 70 maps x 35 to 3.5
        // days, giving start plus 3. The epsilon stops a ratio such as 2.9999999 from losing a
        // day.
        return (c.Start.AddDays(Math.Floor((x-c.X)/c.Width*(c.EndExclusive-c.Start).TotalDays+.000000001))).Date;
    }
}
