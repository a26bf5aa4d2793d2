/*
 * Draws a report slide's shapes on screen in slide coordinates (one unit per slide point), in list
 * order so later shapes paint over earlier ones. Each shape gets an optional fill and border
 * brush, a geometry chosen by its kind, and optional top-left text. Brushes are parsed once per
 * colour string and kept in a shared cache.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using Brarivo.Core;
namespace Brarivo.App;
/// <summary>Draws a ReportSlide's shapes at slide size, as PowerPointWriter lays them out (1 pt = 1 unit).</summary>
public sealed class ReportCanvas : FrameworkElement
{
	/// <summary>
	/// The element is sized to the slide and clips to it, so shapes outside the slide do not show.
	/// </summary>
	readonly ReportSlide _slide;
	public ReportCanvas(ReportSlide slide){_slide=slide;Width=slide.Width;Height=slide.Height;ClipToBounds=true;}
	protected override void OnRender(DrawingContext dc){foreach(var s in _slide.Shapes)Draw(dc,s);}
	static readonly Dictionary<string,Brush> Cache=[];
	/// <summary>
	/// An empty colour gives no brush, which leaves the fill or border out. Other strings go
	/// through BrushConverter once; the frozen brush is then cached and reused.
	/// </summary>
	internal static Brush? Paint(string c){if(c.Length==0)return null;if(!Cache.TryGetValue(c,out var b)){b=(Brush)new BrushConverter().ConvertFromString(c)!;b.Freeze();Cache[c]=b;}return b;}
	/// <summary>Draws one shape: preset geometries as in the pptx (leftPentagon = mirrored homePlate, triangles pointing left/right), lines from (X,Y) by (Width,Height), text top-left aligned and clipped to its box.</summary>
	internal static void Draw(DrawingContext dc,ReportShape s)
	{
		// Negative sizes are clamped to zero. a, the shorter side, sets the corner radius (a/6)
		// and the pentagon's point depth (a/2): for a 120 × 60 box, radius 10 and depth 30.
		var pen=Paint(s.Border) is {} b?new Pen(b,s.LineWidth){DashStyle=s.Dash=="Dash"?DashStyles.Dash:s.Dash=="Dot"?DashStyles.Dot:DashStyles.Solid}:null;var fill=Paint(s.Fill);Rect r=new(s.X,s.Y,Math.Max(0,s.Width),Math.Max(0,s.Height));double a=Math.Min(r.Width,r.Height);
		// Any kind not matched here draws as a plain rectangle.
		Geometry? g=s.Kind switch{"line"=>null,"ellipse"=>new EllipseGeometry(r),"roundRect"=>new RectangleGeometry(r,a/6,a/6),"diamond"=>Poly(new(r.Left+r.Width/2,r.Top),new(r.Right,r.Top+r.Height/2),new(r.Left+r.Width/2,r.Bottom),new(r.Left,r.Top+r.Height/2)),
			"triangleLeft"=>Poly(new(r.Left,r.Top+r.Height/2),new(r.Right,r.Top),r.BottomRight),"triangleRight"=>Poly(new(r.Right,r.Top+r.Height/2),r.BottomLeft,r.TopLeft),"leftPentagon"=>Poly(new(r.Left,r.Top+r.Height/2),new(r.Left+a/2,r.Top),r.TopRight,r.BottomRight,new(r.Left+a/2,r.Bottom)),_=>new RectangleGeometry(r)};
		// A line uses the unclamped Width and Height, so it can run up or to the left. Closed
		// shapes get a border only when LineWidth is above zero.
		if(g is null){if(pen is not null)dc.DrawLine(pen,new(s.X,s.Y),new(s.X+s.Width,s.Y+s.Height));}else dc.DrawGeometry(fill,s.LineWidth>0?pen:null,g);
		// Text is skipped when it is empty, its box is under one unit wide, or the font size is
		// not positive.
		if(s.Text.Length==0||r.Width<1||s.FontSize<=0)return;
		// The text box is at least 1.4 × font size tall, so one line shows in a thin box: font 10
		// in an 8-high box gives 14.
		var t=new FormattedText(s.Text.Replace("\r",""),CultureInfo.GetCultureInfo("ja-JP"),FlowDirection.LeftToRight,new Typeface(new FontFamily(s.Font),FontStyles.Normal,s.Bold?FontWeights.Bold:FontWeights.Normal,FontStretches.Normal),s.FontSize,Paint(s.TextColor)??Brushes.Black,1){MaxTextWidth=r.Width,MaxTextHeight=Math.Max(s.FontSize*1.4,r.Height)};
		dc.PushClip(new RectangleGeometry(new(r.X,r.Y,r.Width,t.MaxTextHeight)));dc.DrawText(t,r.TopLeft);dc.Pop();
	}
	/// <summary>
	/// The first point starts a closed figure; the rest form one stroked polyline segment.
	/// </summary>
	static Geometry Poly(params Point[] p)=>new PathGeometry([new PathFigure(p[0],[new PolyLineSegment(p[1..],true)],true)]);
}
