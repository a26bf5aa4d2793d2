/*
 * Carries a report's page-splitting and legibility settings. Defaults are two pages, grouped rows,
 * a repeated header and legend, and minimum font, row and symbol sizes of 8, 18 and 8. Validate
 * throws InvalidDataException on undefined enum values, non-finite sizes, or page counts outside
 * 1–100.
 */
using System.Text.Json; using System.Text.Json.Serialization; namespace Brarivo.Core; public sealed class PaginationPolicy
{
 public int PageCount{get;set;}=2;public PageMode PageMode{get;set;}public bool KeepGroupsTogether{get;set;}=true;public bool RepeatTimelineHeader{get;set;}=true;public bool RepeatLegend{get;set;}=true;public double MinimumFontSize{get;set;}=8;public double MinimumRowHeight{get;set;}=18;public double MinimumSymbolSize{get;set;}=8;public ReportDensity Density{get;set;}public SplitDirection SplitDirection{get;set;}public Guid? TimelineProfileId{get;set;}public bool UseViewTimelineProfile{get;set;}=true;
 /// <summary>
 /// Unknown JSON properties are kept here on read and written back, so they survive a round trip.
 /// </summary>
 [JsonExtensionData]public Dictionary<string,JsonElement>Extra{get;set;}=new();
 public static void Validate(PaginationPolicy p){if(!Enum.IsDefined(p.PageMode)||!Enum.IsDefined(p.Density)||!Enum.IsDefined(p.SplitDirection)||p.PageCount is<1 or>100||!double.IsFinite(p.MinimumFontSize)||p.MinimumFontSize is<4 or>24||!double.IsFinite(p.MinimumRowHeight)||p.MinimumRowHeight is<4 or>48||!double.IsFinite(p.MinimumSymbolSize)||p.MinimumSymbolSize is<2 or>30)throw new InvalidDataException("ページ数は1〜100、最低文字4〜24、最低行高4〜48、最低記号2〜30で指定してください。");}
}
