/*
 * Sizes one report block on a page. The template row height is scaled by density and, in Auto
 * mode, raised to meet the policy minimums. It is then fitted into the height left after the title
 * area, and font, bar, symbol, margin and column sizes follow from the resulting ratio. A warning
 * with a suggested page count is set when the result falls below the minimums.
 */
namespace Brarivo.Core;
public static class ReportLayoutEngine{
 /// <summary>
 /// Reserves 210 units for titles and divides the rest by the larger of 24 and the minimum row
 /// height times multiplier. Example: 100 rows, height 540 and minimum 18 give floor(330/24)=13
 /// rows per page, so 8 pages.
 /// </summary>
 public static int RecommendedCount(int rows,double height,PaginationPolicy p,double multiplier=1)=>Math.Clamp((int)Math.Ceiling(rows/Math.Max(1,Math.Floor((height-210)/(Math.Max(24,p.MinimumRowHeight)*multiplier)))),1,100);
 public static ReportBlockLayoutSpec Calculate(int maxRows,double width,double height,ReportTemplate template,PaginationPolicy policy,TimelineProfile profile,int totalRows,double multiplier=1){PaginationPolicy.Validate(policy);double density=policy.Density switch{ReportDensity.Comfortable=>1.15,ReportDensity.Compact=>.85,ReportDensity.Dense=>.7,_=>1};double rowHeight=template.RowHeight*density;if(policy.PageMode==PageMode.Auto)rowHeight=Math.Max(rowHeight,Math.Max(policy.MinimumRowHeight,Math.Max(policy.MinimumFontSize*template.RowHeight/template.FontSize,policy.MinimumSymbolSize*template.RowHeight/18)));
 // A bottom title area reserves 260 units rather than 210. Outside Auto the ratio is capped at 1,
 // so fonts and bars never exceed the template's sizes.
 var actualRow=Math.Min(rowHeight,(height-(template.TitleArea=="Bottom"?260:210))/Math.Max(1,maxRows)/multiplier);var ratio=policy.PageMode==PageMode.Auto?actualRow/template.RowHeight:Math.Min(1,actualRow/template.RowHeight);var margin=28*Math.Max(0.7,ratio);var spec=new ReportBlockLayoutSpec{Font=template.Font,FontSize=template.FontSize*ratio,RowHeight=actualRow*multiplier,TableWidth=(width-2*margin)*template.TaskTableWidth,GanttWidth=(width-2*margin)*template.GanttWidth,HeaderHeight=34*Math.Max(0.7,ratio),Margin=margin,LabelPadding=4*ratio,BarHeight=Math.Min(18*ratio,actualRow*.65),SymbolSize=Math.Min(18*ratio,actualRow*.65),LegendHeight=18*Math.Max(0.7,ratio),TimelineProfile=profile,RecommendedPageCount=RecommendedCount(totalRows,height,policy,multiplier)};spec.ContentTop=95+spec.HeaderHeight;if(spec.FontSize<policy.MinimumFontSize||actualRow<policy.MinimumRowHeight||spec.SymbolSize<policy.MinimumSymbolSize)spec.Warning=$"{(policy.PageMode==PageMode.Auto?1:policy.PageCount)}ページでは視認性が低下します。{Math.Max(2,spec.RecommendedPageCount)}ページ以上での出力を推奨します（文字 {spec.FontSize:0.0} / 行高 {actualRow:0.0}）。";return spec;}
}
