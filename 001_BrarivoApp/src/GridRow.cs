using System.ComponentModel;
using Brarivo.Core;
namespace Brarivo.App;
/// <summary>Measure is a heading row, which carries its group's span and average progress.</summary>
public enum GridRowKind { Item, Measure }
/// <summary>One row of the schedule grid: a ScheduleRow with the editable columns in ColumnKeys order.</summary>
public sealed class GridRow : INotifyPropertyChanged
{
    public GridRow(ScheduleRow source) => Load(source);
    public ScheduleRow Source { get; private set; }
    public Guid? Id => Source.Item?.Id;
    public bool IsHeading => Source.IsHeading;
    public GridRowKind Kind => IsHeading ? GridRowKind.Measure : GridRowKind.Item;
    public int Depth => Source.Depth;
    public string Color => Source.Color;
    public bool HasDetailedPlan { get; set; }
    public string Name { get; set; }
    public string Project { get; set; }
    public string Assignee { get; set; }
    public string Category { get; set; }
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public int Progress { get; set; }
    public bool Important { get; set; }
    public string Tags { get; set; }
    public event PropertyChangedEventHandler PropertyChanged;
    /// <summary>Shows an edited item; the assignee text stays as the cell wrote it.</summary>
    public void UpdateSource(ScheduleItem item) { var assignee = Assignee; Load(Source with { Item = item, Label = item.Name, Start = item.StartDate, End = item.EndDate, Progress = item.Progress }); Assignee = assignee; }
    void Load(ScheduleRow r)
    {
        Source = r; Name = r.Label; Project = r.ProjectName; Assignee = r.Assignees; Category = r.Item?.Category ?? ""; Start = r.Start; End = r.End; Progress = r.Progress;
        Important = r.Item?.IsImportant == true; Tags = r.Item is null ? "" : string.Join("、", r.Item.Tags); PropertyChanged?.Invoke(this, new(null));
    }
    /// <summary>Splits a list typed as 「A、B, C」 into trimmed, distinct, non-empty names.</summary>
    public static List<string> Split(string text) => (text ?? "").Split(['、', ',', '，'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().ToList();
}
