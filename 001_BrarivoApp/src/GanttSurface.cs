using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Brarivo.Core;
namespace Brarivo.App;
/// <summary>The Gantt chart: the rows ViewEngine builds for the workspace's active view, drawn on a TimelineAxis; row i sits at i * RowHeight.</summary>
public sealed class GanttSurface : FrameworkElement
{
	public TimelineAxis Axis{get;private set;}=new(DateTime.Today,DateTime.Today.AddDays(30),TimeScale.Day);
	double _rowHeight=34;
	public double RowHeight{get=>_rowHeight;set{_rowHeight=value;InvalidateMeasure();InvalidateVisual();}}
	public Guid? SelectedId{get;set;}
	/// <summary>The baseline workspace whose bars are drawn grey beneath the rows.</summary>
	public Workspace? Reference{get;set;}
	public Workspace? Workspace{get;private set;}
	/// <summary>True when the last SetData began a new calendar (other workspace, range or time axis), so the caller scrolls to the display start.</summary>
	public bool CalendarReset{get;private set;}
	public bool EnableContinuousCalendar{get;set;}
	/// <summary>Draws every item with the default style preset instead of the saved presets.</summary>
	public bool UseStandardStyle{get;set;}
	/// <summary>Display options of the older template page: kept for the page that hosts the chart; a preset set here draws every bar, and icons prefix the labels by item type.</summary>
	public bool DisplayCalendar{get;set;}public bool DisplayOneDayFullCalendar{get;set;}public bool DisplayAssigneeLanes{get;set;}public bool DisplayAssignmentTable{get;set;}public List<string> Columns{get;private set;}=[];public double LaneListWidth{get;private set;}public GanttVisualSettings? Visuals{get;private set;}
	StylePreset? _preset;Dictionary<string,string> _icons=[];
	public void SetGrid(List<string> columns)=>Columns=columns;public void SetLaneListWidth(double width)=>LaneListWidth=width;
	public void SetPreset(StylePreset? preset){_preset=preset;InvalidateVisual();}public void SetVisuals(Dictionary<string,string> icons,GanttVisualSettings visuals){_icons=icons;Visuals=visuals;InvalidateVisual();}
	public event Action<Guid>? SelectItem;
	public event Action<Guid,DateTime,DateTime>? ChangeDates;
	List<ScheduleRow> _rows=[];ViewTemplate _view=new();string _key="";DateTime _from,_to;double _width=600;
	ScheduleItem? _drag;double _downX;int _days;
	/// <summary>Builds the axis from the active view's resolved range and timeline profile at the given width; with the continuous calendar it is continued by one viewport on each side, plus what ExtendCalendar has added since.</summary>
	public void SetData(Workspace w,List<ScheduleRow> rows,double width)
	{
		Workspace=w;_rows=rows;_width=Math.Max(100,width);_view=TimelineProfileService.ResolveView(w,w.Settings.ActiveView,DateTime.Today);var profile=TimelineProfileService.Resolve(w,_view);
		var axis=new TimelineAxis(_view.DisplayStart,_view.DisplayEnd,profile,_width);
		string key=$"{w.Id}|{_view.DisplayStart:d}|{_view.DisplayEnd:d}|{_view.TimeScale}|{WorkspaceFile.Serialize(profile.Segments)}";CalendarReset=key!=_key;_key=key;
		if(EnableContinuousCalendar){if(CalendarReset||_to==default){_from=Clamp(axis.Start.AddDays(-Days(axis.Cells[0])));_to=Clamp(axis.EndExclusive.AddDays(Days(axis.Cells[^1])-1));}axis=TimelineAxis.Continue(axis,profile,_from<axis.Start?_from:axis.Start,_to>=axis.EndExclusive?_to:axis.EndExclusive.AddDays(-1));}
		Axis=axis;InvalidateMeasure();InvalidateVisual();
	}
	static DateTime Clamp(DateTime d)=>d.Year<1900?new(1900,1,1):d.Year>2200?new(2200,12,31):d;
	/// <summary>Days covering one viewport width at the pitch of an edge cell.</summary>
	int Days(AxisCell c)=>Math.Max(1,(int)Math.Ceiling(_width/c.Width*(c.EndExclusive-c.Start).TotalDays));
	/// <summary>Moves the continued range one viewport further into the past or future; the next SetData rebuilds the axis.</summary>
	public void ExtendCalendar(bool past){if(!EnableContinuousCalendar||Workspace is null)return;if(past)_from=Clamp(_from.AddDays(-Days(Axis.Cells[0])));else _to=Clamp(_to.AddDays(Days(Axis.Cells[^1])));}
	/// <summary>Raises ChangeDates as a finished bar drag does.</summary>
	public void ChangeDatesForVerification(Guid id,DateTime start,DateTime end)=>ChangeDates?.Invoke(id,start,end);
	/// <summary>Shows a draft view (with the chosen profile, if any) over the last workspace given.</summary>
	public void PreviewTemplate(ViewTemplate view,TimelineProfile? profile)
	{
		if(Workspace is null)return;var w=WorkspaceFile.Clone(Workspace);var v=WorkspaceFile.Clone(view);
		if(profile is not null){v.TimelineProfileId=profile.Id;if(w.TimelineProfiles.All(p=>p.Id!=profile.Id))w.TimelineProfiles.Add(profile);}
		w.Settings.ActiveView=v;SetData(w,ViewEngine.Build(w,v,DateTime.Today),Math.Max(420,ActualWidth));
	}
	protected override Size MeasureOverride(Size available)=>new(Axis.Width,_rows.Count*RowHeight);
	protected override void OnRender(DrawingContext dc)
	{
		double h=RowHeight,width=Axis.Width,height=Math.Max(_rows.Count*h,ActualHeight);var today=DateTime.Today;
		var s=new List<ReportShape>{new("rect",0,0,width,height,"#FCFAF5")};
		for(int r=0;r<_rows.Count;r++)if(_rows[r].IsHeading||_rows[r].Item?.Id==SelectedId)s.Add(new("rect",0,r*h,width,h,_rows[r].IsHeading?"#E7EDE6":"#D7E8E6"));
		foreach(var c in Axis.Cells)s.Add(new("line",c.X,0,0,height,"","#E6E2D8",LineWidth:.5));
		foreach(var x in Axis.Boundaries)s.Add(new("line",x,0,0,height,"","#82918C",LineWidth:1.4));
		if(Workspace is not {} w){foreach(var x in s)ReportCanvas.Draw(dc,x);return;}
		var positions=new Dictionary<Guid,(double x,double right,double y)>();
		for(int r=0;r<_rows.Count;r++)
		{
			var row=_rows[r];double y=r*h;var style=UseStandardStyle?new StylePreset():_preset??StyleEngine.Resolve(w,row.Item,_view);
			DateTime start=row.Start,end=row.End;if(_drag is not null&&row.Item?.Id==_drag.Id){start=start.AddDays(_days);end=end.AddDays(_days);}
			if(end<Axis.Start||start>=Axis.EndExclusive)continue;
			if(Reference?.ScheduleItems.FirstOrDefault(i=>i.Id==row.Item?.Id) is {} old)s.Add(new("rect",Axis.ToX(old.StartDate),y+h*.8,Math.Max(2,Axis.ToX(old.EndDate.AddDays(1))-Axis.ToX(old.StartDate)),h*.15,"#BBC0BA"));
			string fill=style.UseProjectColor?row.Color:style.Fill;if(_view.ShowLateTask&&row.Item is {} item&&ViewEngine.IsLate(item,today))fill="#C9786D";
			var shape=StyleEngine.Shape(style,row.Item?.Type??ItemType.Group);double bh=h*(row.IsHeading?.4:.6),by=y+(h-bh)/2,l=Axis.ToX(start),bw=Math.Max(2,Axis.ToX(end.AddDays(1))-l);bool point=shape is "Diamond" or "Ellipse" or "ManufacturingStart";
			if(point){bw=bh;l-=bh/2;}
			ReportEngine.AddSymbol(s,shape,l,by,bw,bh,fill,style,bh*.45);
			double fs=Math.Min(style.FontSize,h*.45),ty=y+(h-fs*1.4)/2;
			if(style.LabelPosition!="None"){bool outside=style.LabelPosition=="Outside"||point;double labelX=outside?l+bw+3:l+3,labelWidth=outside?width-labelX:bw-6;if(labelWidth>8)s.Add(new("text",labelX,style.LabelPosition=="Above"?y:ty,labelWidth,fs*1.4,"","",(_icons.GetValueOrDefault(row.Item?.Type.ToString()??"")??style.Icon)+row.Label,style.TextColor,fs,style.Font,style.Bold||row.IsHeading));}
			if(style.DatePosition!="None"){double dx=style.DatePosition=="Inside"?l+2:l+bw+2,dw=style.DatePosition=="Inside"?bw-4:width-dx;if(dw>8)s.Add(new("text",dx,y+h-Math.Min(11,h*.4),dw,Math.Min(10,h*.4),"","",$"{start:MM/dd}–{end:MM/dd}",style.TextColor,Math.Min(7,fs),style.Font));}
			if(row.Item is not null)positions[row.Item.Id]=(l,l+bw,y+h/2);
		}
		foreach(var row in _rows.Where(r=>r.Item is not null))foreach(var pred in row.Item!.PredecessorIds)if(positions.TryGetValue(pred,out var a)&&positions.TryGetValue(row.Item.Id,out var b))
		{double ex=Math.Max(a.right+3,b.x-4);s.Add(new("line",a.right,a.y,ex-a.right,0,"","#82918C",LineWidth:.8));s.Add(new("line",ex,a.y,0,b.y-a.y,"","#82918C",LineWidth:.8));s.Add(new("line",ex,b.y,b.x-ex,0,"","#82918C",LineWidth:.8));}
		if(_view.ShowToday&&today>=Axis.Start&&today<Axis.EndExclusive)s.Add(new("line",Axis.ToX(today),0,0,height,"","#C9786D",LineWidth:1.5,Dash:"Dash"));
		foreach(var x in s)ReportCanvas.Draw(dc,x);
	}
	/// <summary>A click selects the row's item; pressing on its bar starts a drag that moves both dates by whole days.</summary>
	protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
	{
		var p=e.GetPosition(this);int r=(int)(p.Y/RowHeight);if(r<0||r>=_rows.Count||_rows[r].Item is not {} item)return;
		e.Handled=true;SelectItem?.Invoke(item.Id);double l=Axis.ToX(item.StartDate),right=Math.Max(Axis.ToX(item.EndDate.AddDays(1)),l+RowHeight/2);
		if(p.X>=l-RowHeight/2&&p.X<=right){_drag=item;_downX=p.X;_days=0;CaptureMouse();}
	}
	protected override void OnMouseMove(MouseEventArgs e){if(_drag is null)return;int days=(Axis.ToDate(e.GetPosition(this).X)-Axis.ToDate(_downX)).Days;if(days!=_days){_days=days;InvalidateVisual();}}
	protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e){if(_drag is not {} item)return;int days=_days;_drag=null;ReleaseMouseCapture();InvalidateVisual();if(days!=0)ChangeDates?.Invoke(item.Id,item.StartDate.AddDays(days),item.EndDate.AddDays(days));}
	protected override void OnLostMouseCapture(MouseEventArgs e){if(_drag is not null){_drag=null;InvalidateVisual();}}
}
