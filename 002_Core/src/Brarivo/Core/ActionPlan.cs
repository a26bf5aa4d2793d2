namespace Brarivo.Core;

/// <summary>A day-by-day action plan (calendar of events with member lanes), optionally under a task.</summary>
public sealed class ActionPlan
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Title { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today.AddDays(6);
    public string Memo { get; set; } = "";
    public TimeSpan DisplayStartTime { get; set; } = TimeSpan.FromHours(8);
    public TimeSpan DisplayEndTime { get; set; } = TimeSpan.FromHours(20);
    public int SnapMinutes { get; set; } = 15;
    public DayOfWeek WeekStartDay { get; set; } = DayOfWeek.Monday;
    public Guid? ParentTaskId { get; set; }
    public Guid? ParentProjectId { get; set; }
    public List<Guid> Members { get; set; } = [];
    /// <summary>The base lanes: one slot per lane on every day.</summary>
    public List<LaneDefinition> LaneDefinitions { get; set; } = [];
    /// <summary>One-member lanes made by EnsureLaneForMember for day slots; kept apart so they add no slot and survive a rebuild of the base lanes.</summary>
    public List<LaneDefinition> DayLanes { get; set; } = [];
    public List<DayLaneAssignment> DayLaneAssignments { get; set; } = [];
    public List<DateTime> PageBreaks { get; set; } = [];

    /// <summary>The lanes of each base slot on the date: the slot's day assignment if its lane exists, else the base lane.</summary>
    public List<LaneDefinition> GetLanesForDate(DateTime date) => LaneDefinitions.Select((lane, slot) =>
        DayLaneAssignments.FirstOrDefault(a => a.Date.Date == date.Date && a.SlotIndex == slot)?.LaneDefinitionId is { } id
        && DayLanes.Concat(LaneDefinitions).FirstOrDefault(l => l.Id == id) is { } assigned ? assigned : lane).ToList();

    public LaneDefinition EnsureLaneForMember(Member member)
    {
        var lane = DayLanes.FirstOrDefault(l => l.MemberIds.Count == 1 && l.MemberIds[0] == member.Id);
        if (lane == null) DayLanes.Add(lane = new LaneDefinition { DisplayName = member.Name, ShortName = member.Name.Length <= 4 ? member.Name : member.Name[..4], MemberIds = [member.Id], Color = member.Color });
        return lane;
    }

    /// <summary>Points one day's slot at a lane; a null lane removes the override.</summary>
    public void SetDayLaneAssignment(DateTime date, int slotIndex, Guid? laneId)
    {
        DayLaneAssignments.RemoveAll(a => a.Date.Date == date.Date && a.SlotIndex == slotIndex);
        if (laneId != null) DayLaneAssignments.Add(new DayLaneAssignment { Date = date.Date, SlotIndex = slotIndex, LaneDefinitionId = laneId });
    }

    public void ClearDayLaneAssignments(DateTime date) => DayLaneAssignments.RemoveAll(a => a.Date.Date == date.Date);
}

public sealed class ActionEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid ActionPlanId { get; set; }
    public string Title { get; set; } = "";
    public string ActivityType { get; set; } = "";
    public DateTime StartDate { get; set; } = DateTime.Today;
    public DateTime EndDate { get; set; } = DateTime.Today;
    /// <summary>Null times mean an all-day event.</summary>
    public TimeSpan? StartTime { get; set; }
    public TimeSpan? EndTime { get; set; }
    public List<Guid> ParticipantIds { get; set; } = [];
    public Guid? LaneId { get; set; }
    public string Location { get; set; } = "";
    public string Memo { get; set; } = "";
    public bool IsVisible { get; set; } = true;
}

public sealed class LaneDefinition
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = "";
    public string ShortName { get; set; } = "";
    public List<Guid> MemberIds { get; set; } = [];
    public string Color { get; set; } = "";
}

/// <summary>Which lane fills a slot on one day; a null lane means the slot shows the plan's lane.</summary>
public sealed class DayLaneAssignment
{
    public DateTime Date { get; set; }
    public int SlotIndex { get; set; }
    public Guid? LaneDefinitionId { get; set; }
}

/// <summary>Links a plan to a further schedule item that shows it as its detailed plan.</summary>
public sealed class PlanRelation
{
    public Guid ParentItemId { get; set; }
    public Guid ActionPlanId { get; set; }
}
