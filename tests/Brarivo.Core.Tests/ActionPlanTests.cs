/*
 * Tests action plans through WorkspaceStore. They cover event undo and redo with a file round
 * trip, day-by-day lane overrides, and widening a parent task to fit its plan's events.
 */
using Brarivo.Core;

namespace Brarivo.Core.Tests;

public class ActionPlanTests
{
    /// <summary>
    /// Loads sample data for a fixed date and takes the first task. Under it, a plan runs three
    /// days from the task's start.
    /// </summary>
    static (WorkspaceStore Store, ScheduleItem Task, ActionPlan Plan) Setup()
    {
        var store = new WorkspaceStore(SampleData.Create(new DateTime(2026, 6, 15)));
        var task = store.Data.ScheduleItems.First(i => i.Type == ItemType.Task);
        return (store, task, store.AddActionPlan("出張", task.StartDate, task.StartDate.AddDays(2), task));
    }

    [Fact]
    public void PlanUnderTaskEventsUndoAndFileRoundTrip()
    {
        var (store, task, plan) = Setup();
        // The plan takes the task's id and the task's project.
        Assert.Equal((task.Id, task.ProjectId), (plan.ParentTaskId!.Value, plan.ParentProjectId!.Value));
        var ev = new ActionEvent { ActionPlanId = plan.Id, Title = "訪問", StartDate = plan.StartDate, StartTime = TimeSpan.FromHours(9) };
        store.AddActionEvent(ev);
        // The same object is changed and then updated, so the undo below must still restore "訪問".
        ev.Title = "工場見学"; // edited in place, as the calendar does
        store.UpdateActionEvent(ev);
        // This is set directly, not through the store, and must survive the undo.
        store.Data.Settings.ActiveActionPlanId = plan.Id; // view state, kept through undo
        store.Undo();
        Assert.Equal(("訪問", plan.Id), (store.Data.ActionEvents.Single().Title, store.Data.Settings.ActiveActionPlanId));
        store.DeleteActionEvent(ev.Id);
        Assert.Empty(store.Data.ActionEvents);
        // The first undo brings the deleted event back and the second removes the added one, which
        // leaves the plan. Redo then adds the event again before the file is written.
        store.Undo(); store.Undo();
        Assert.Empty(store.Data.ActionEvents);
        Assert.Single(store.Data.ActionPlans);
        store.Redo();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".brarivo");
        try
        {
            WorkspaceFile.Write(path, store.Data);
            var read = WorkspaceFile.Read(path);
            // Plans are compared as serialized JSON. Event start times must survive the file as
            // well.
            Assert.Equal(WorkspaceFile.Serialize(store.Data.ActionPlans), WorkspaceFile.Serialize(read.ActionPlans));
            Assert.Equal(TimeSpan.FromHours(9), read.ActionEvents.Single().StartTime);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void DayLaneAssignmentsOverrideOnlyTheirDayAndSlot()
    {
        var (store, _, plan) = Setup();
        var (a, b) = (store.Data.Members[0], store.Data.Members[1]);
        plan.LaneDefinitions = [new() { DisplayName = a.Name, MemberIds = [a.Id] }, new() { DisplayName = "通常" }];
        var day = plan.StartDate.AddDays(1);
        var lane = plan.EnsureLaneForMember(b);
        Assert.Same(lane, plan.EnsureLaneForMember(b));
        // The time of day is ignored, because assignments are matched by date only.
        plan.SetDayLaneAssignment(day.AddHours(10), 1, lane.Id);
        plan.SetDayLaneAssignment(day, 0, lane.Id);
        store.UpdateActionPlan(plan);
        // The start date has no overrides, so it shows both base lanes in order.
        Assert.Equal(["通常", a.Name], plan.GetLanesForDate(plan.StartDate).Select(l => l.DisplayName).Reverse());
        Assert.All(plan.GetLanesForDate(day), l => Assert.Same(lane, l));
        plan.SetDayLaneAssignment(day, 0, null);
        Assert.Equal(a.Name, plan.GetLanesForDate(day)[0].DisplayName);
        // Replacing the base lanes keeps the slot-1 override, because the member lane lives in
        // DayLanes.
        plan.LaneDefinitions = [new() { DisplayName = "新" }, new() { DisplayName = "新2" }]; // base lanes rebuilt
        Assert.Same(lane, plan.GetLanesForDate(day)[1]);
        plan.ClearDayLaneAssignments(day);
        store.UpdateActionPlan(plan);
        Assert.Empty(plan.DayLaneAssignments);
        // The in-place edits since the earlier UpdateActionPlan were not recorded as steps. Undo
        // returns to that committed state, which had both assignments.
        store.Undo();
        Assert.Equal(2, store.Data.ActionPlans.Single().DayLaneAssignments.Count);
    }

    [Fact]
    public void EventsOutsideTheParentTaskAskToWidenIt()
    {
        var (store, task, plan) = Setup();
        var end0 = task.EndDate;
        store.AddActionEvent(new ActionEvent { ActionPlanId = plan.Id, StartDate = task.StartDate, EndDate = task.StartDate });
        // An event inside the task's dates does not exceed it.
        Assert.False(store.CheckPlanExceedsParentTask(plan, out _, out _, out _));
        store.AddActionEvent(new ActionEvent { ActionPlanId = plan.Id, StartDate = task.StartDate.AddDays(-2), EndDate = task.EndDate.AddDays(3) });
        Assert.True(store.CheckPlanExceedsParentTask(plan, out var parent, out var start, out var end));
        // The reported range is the widest span of the plan's events: two days before the task's
        // start through three days after its end.
        Assert.Equal((task.Id, task.StartDate.AddDays(-2), task.EndDate.AddDays(3)), (parent.Id, start, end));
        store.UpdateParentTaskDates(parent.Id, start, end);
        Assert.False(store.CheckPlanExceedsParentTask(plan, out _, out _, out _));
        store.Undo();
        // Undo restores the task's original end date.
        Assert.Equal(end0, store.Data.ScheduleItems.Single(i => i.Id == task.Id).EndDate);
    }
}
