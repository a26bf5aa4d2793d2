/*
 * Defines the allowed shape and marker choices and the rules that pick and check styles. A preset
 * is looked up per item or view, preset and item type together decide the drawn shape, and presets
 * and report templates with unknown options or out-of-range sizes are rejected with
 * InvalidDataException.
 */
namespace Brarivo.Core; public static class StyleEngine{public static readonly string[] Shapes={"種別に従う","Rectangle","RoundedRectangle","Diamond","Ellipse","Period","Phase","ManufacturingStart"};public static readonly string[] Markers={"","Circle","Diamond","Arrow"};
 /// <summary>The style editor's symbol preview: the 500-unit width StylePresetForm falls back to, one 48-unit row high.</summary>
 public static (double Width,double Height) PreviewSize()=>(500,48);
 /// <summary>
 /// The item's own preset id wins over the view's. When no preset matches, a new default
 /// StylePreset is returned instead of null.
 /// </summary>
 public static StylePreset Resolve(Workspace w,ScheduleItem? i,ViewTemplate view)=>w.StylePresets.FirstOrDefault(s=>s.Id==(i?.StylePresetId??view.StylePresetId))??new();
 /// <summary>
 /// ManufacturingStart items always draw as such. Otherwise a preset shape other than the first
 /// Shapes entry applies to every type but Group, and the rest fall back to per-type shapes, with
 /// RoundedRectangle as the default.
 /// </summary>
 public static string Shape(StylePreset style,ItemType type)=>type==ItemType.ManufacturingStart?"ManufacturingStart":style.Shape!="種別に従う"&&type!=ItemType.Group?style.Shape:type switch {ItemType.Milestone=>"Diamond",ItemType.Event=>"Ellipse",ItemType.PeriodEvent=>"Period",ItemType.Phase=>"Phase",ItemType.ManufacturingStart=>"ManufacturingStart",_=>"RoundedRectangle"};
 public static void Validate(StylePreset s){WorkspaceFile.CheckName(s.Name);WorkspaceFile.CheckColor(s.Fill);WorkspaceFile.CheckColor(s.Border);WorkspaceFile.CheckColor(s.TextColor);if(!Shapes.Contains(s.Shape)||!Markers.Contains(s.StartMarker)||!Markers.Contains(s.EndMarker)||!new[]{"Solid","Dash","Dot"}.Contains(s.LineStyle)||!new[]{"Inside","Outside","Above","None"}.Contains(s.LabelPosition)||!new[]{"None","Inside","Outside"}.Contains(s.DatePosition)||!double.IsFinite(s.FontSize)||s.FontSize is<6 or>24||!double.IsFinite(s.BorderWidth)||s.BorderWidth is<0 or>5||string.IsNullOrWhiteSpace(s.Font)||s.Icon.Length>8)throw new InvalidDataException("スタイルの形状・記号・位置・フォント・線幅が不正です（文字6〜24、線幅0〜5）。");}
 /// <summary>
 /// The table and Gantt widths must sum to 1 within 0.001, so a 0.35 table needs a 0.65 Gantt. The
 /// nested pagination policy is checked first.
 /// </summary>
 public static void Validate(ReportTemplate r){WorkspaceFile.CheckName(r.Name);PaginationPolicy.Validate(r.PaginationPolicy);if(!new[]{"16:9","4:3","A4横"}.Contains(r.SlideSize)||!new[]{"Top","Bottom"}.Contains(r.TitleArea)||!double.IsFinite(r.FontSize)||r.FontSize is<6 or>24||!double.IsFinite(r.RowHeight)||r.RowHeight is<18 or>48||!double.IsFinite(r.TaskTableWidth)||r.TaskTableWidth is<.2 or>.65||!double.IsFinite(r.GanttWidth)||Math.Abs(r.TaskTableWidth+r.GanttWidth-1)>.001||string.IsNullOrWhiteSpace(r.Font))throw new InvalidDataException("レポートのサイズ・文字・行高・幅比率が不正です。");}
}
