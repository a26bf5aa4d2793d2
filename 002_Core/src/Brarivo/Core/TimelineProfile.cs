/*
 * Serializable timeline settings: a profile holds an anchor mode, an optional overall display
 * length and an ordered list of segments, each giving a scale, how long it lasts and its column
 * width. Extra dictionaries keep JSON properties that match no member, so they are written back
 * out on save.
 */
using System.Text.Json; using System.Text.Json.Serialization; namespace Brarivo.Core;
/// <summary>
/// Week adds Value×7 days, and any unit other than Day, Week or Month counts as years. AddMonths
/// clamps the day to the month's end, so 1 Month from the 31st of January lands on February's last
/// day.
/// </summary>
public sealed class TimelineDuration{public int Value{get;set;}=12;public DurationUnit Unit{get;set;}=DurationUnit.Month;public DateTime AddTo(DateTime date)=>Unit switch{DurationUnit.Day=>date.AddDays(Value),DurationUnit.Week=>date.AddDays(Value*7),DurationUnit.Month=>date.AddMonths(Value),_=>date.AddYears(Value)};}
public sealed class TimelineSegment{public TimelineScaleType ScaleType{get;set;}
 public int DurationValue{get;set;}=14;public DurationUnit DurationUnit{get;set;}public bool IsUntilEnd{get;set;}public double ColumnWidth{get;set;}=28;
 public double WidthWeight{get;set;}=1;
 [JsonExtensionData]public Dictionary<string,JsonElement>Extra{get;set;}=new();}
public sealed class TimelineProfile{public Guid Id{get;set;}=Guid.NewGuid();public string Name{get;set;}="";public AnchorMode AnchorMode{get;set;}public DateTime CustomReferenceDate{get;set;}=DateTime.Today;public TimelineDuration? DisplayRange{get;set;}public List<TimelineSegment> Segments{get;set;}=new();public DayOfWeek WeekStart{get;set;}public ScaleWidthMode WidthMode{get;set;}
[JsonExtensionData]public Dictionary<string,JsonElement>Extra{get;set;}=new();}
