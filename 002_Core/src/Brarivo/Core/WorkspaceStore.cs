/*
 * Holds the live workspace and an undo/redo history made of JSON snapshots. Each edit goes through
 * Execute, which serializes the data before the edit, runs it, validates the result and restores
 * the snapshot on failure; edits that change nothing record no step. Undo and Redo swap the
 * current serialized state with a stored snapshot, and RestoreContent keeps the session's view,
 * selection and tree state. IsDirty compares the current serialization with the text captured by
 * the constructor or MarkSaved. The item operations act on whole subtrees found by following
 * ParentId links.
 */
using System.Text.Json;
namespace Brarivo.Core;
public sealed class WorkspaceStore
{
    /// <summary>
    /// A List rather than a Stack so the oldest entry can be dropped once the history passes its
    /// cap; each entry holds the state before a step plus that step's label.
    /// </summary>
    private readonly List<(string Json, string Label)> _undo = [];
    private readonly Stack<(string Json, string Label)> _redo = [];
    private string _saved;
    /// <summary>Data as serialized after the last recorded step, undo or redo.</summary>
    private string _last;
    public Workspace Data { get; private set; }
    /// <summary>
    /// Serializes the whole workspace on every read, so any difference at all, settings included,
    /// counts as unsaved.
    /// </summary>
    public bool IsDirty => WorkspaceFile.Serialize(Data) != _saved;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string UndoLabel => CanUndo ? _undo[^1].Label : "";
    public string RedoLabel => CanRedo ? _redo.Peek().Label : "";
    /// <summary>
    /// Validation runs first, so invalid data throws before the store exists; the saved and last
    /// snapshots start out equal.
    /// </summary>
    public WorkspaceStore(Workspace data) { WorkspaceFile.Validate(data); Data = data; _saved = _last = WorkspaceFile.Serialize(data); }
    public void MarkSaved() => _saved = WorkspaceFile.Serialize(Data);
    public void MarkRecovered() => _saved = "";
    /// <summary>Runs one undoable edit; <paramref name="before"/> overrides the state the step restores.</summary>
    public void Execute(string label, Action<Workspace> action, string? before = null)
    {
        before ??= WorkspaceFile.Serialize(Data);
        try { action(Data); WorkspaceFile.Validate(Data); }
        catch { Data = JsonSerializer.Deserialize<Workspace>(before, WorkspaceFile.Options)!; throw; }
        var after = _last = WorkspaceFile.Serialize(Data);
        // An edit that leaves the serialized text unchanged adds no undo step and keeps the redo
        // stack.
        if (before == after) return;
        // With 80 steps held, an 81st drops the oldest; any recorded step clears redo.
        _undo.Add((before, label)); if (_undo.Count > 80) _undo.RemoveAt(0); _redo.Clear();
    }

    public void Undo()
    {
        if (!CanUndo) return;
        var step = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        // The current state goes onto redo so a later Redo returns here.
        _redo.Push((WorkspaceFile.Serialize(Data), step.Label));
        RestoreContent(step.Json);
    }
    public void Redo()
    {
        if (!CanRedo) return;
        var step = _redo.Pop();
        _undo.Add((WorkspaceFile.Serialize(Data), step.Label));
        RestoreContent(step.Json);
    }
    private void RestoreContent(string json)
    {
        // The live settings are captured before Data is replaced, because the restored snapshot
        // brings its own settings.
        var current = Data.Settings;
        Data = JsonSerializer.Deserialize<Workspace>(json, WorkspaceFile.Options)!;
        // View, zoom and filter state belongs to the workspace tab, not to
        // project/item history. Undoing an item does not pan or zoom.
        var view = Data.Settings.ActiveView; Data.Settings.ActiveView = WorkspaceFile.Clone(current.ActiveView); Data.Settings.ColumnWidths = current.ColumnWidths;
        // If the live view names a timeline profile absent from the restored data, the snapshot's
        // own profile id is used.
        if (Data.Settings.ActiveView.TimelineProfileId is { } id && Data.TimelineProfiles.All(p => p.Id != id))
            Data.Settings.ActiveView.TimelineProfileId = view.TimelineProfileId;
        if (Data.Settings.ActiveView.PaginationPolicy?.TimelineProfileId is { } reportProfileId && Data.TimelineProfiles.All(p => p.Id != reportProfileId))
            Data.Settings.ActiveView.PaginationPolicy = WorkspaceFile.Clone(view.PaginationPolicy);
        Data.Settings.ExpandedTreeIds = current.ExpandedTreeIds;
        Data.Settings.ActiveActionPlanId = current.ActiveActionPlanId; Data.Settings.ActionPlanViewMode = current.ActionPlanViewMode;
        var previousSelection = Data.Settings.SelectedItemId;
        // Selection prefers the live selection, then the snapshot's, and becomes null if neither
        // item exists in the restored data.
        Data.Settings.SelectedItemId = Data.ScheduleItems.Any(i => i.Id == current.SelectedItemId) ? current.SelectedItemId : Data.ScheduleItems.Any(i => i.Id == previousSelection) ? previousSelection : null;
        // Updating _last here makes a following UpdateActionPlan or UpdateActionEvent restore to
        // this state.
        _last = WorkspaceFile.Serialize(Data);
    }
    public ScheduleItem Add(Guid project, Guid? parent, ItemType type)
    {
        var source = Data.ScheduleItems.FirstOrDefault(i => i.Id == parent);
        // A parent of null, or an id with no matching item, leaves source null, so the item starts
        // at the view's display start, ends seven days later and takes the field defaults;
        // otherwise it copies the parent's start date and classification fields, with its own
        // copies of the assignee and tag lists. SortOrder equal to the item count places it last.
        var item = new ScheduleItem { ProjectId = project, ParentId = parent, Type = type, Name = type == ItemType.Group ? "新しいグループ" : "新しいタスク", StartDate = source?.StartDate ?? Data.Settings.ActiveView.DisplayStart, EndDate = (source?.StartDate ?? Data.Settings.ActiveView.DisplayStart).AddDays(7), Category = source?.Category ?? "", Department = source?.Department ?? "", Team = source?.Team ?? "", Process = source?.Process ?? "", IssueCategory = source?.IssueCategory ?? "", AssigneeIds = source?.AssigneeIds.ToList() ?? [], Tags = source?.Tags.ToList() ?? [], StylePresetId = source?.StylePresetId, IsReportVisible = source?.IsReportVisible ?? true, IsExternalVisible = source?.IsExternalVisible ?? false, SortOrder = Data.ScheduleItems.Count };
        // These types are single points in time, so the end is pinned to the start.
        if (type is ItemType.Milestone or ItemType.Event or ItemType.ManufacturingStart) item.EndDate = item.StartDate;
        Execute("追加", w => w.ScheduleItems.Add(item)); return item;
    }
    public HashSet<Guid> Descendants(Guid id)
    {
        // Repeats passes until none adds an id, so list order does not matter: with ids {A} and
        // items [C under B, B under A], pass one adds B, pass two adds C, pass three adds nothing.
        // The result includes the starting id, and the loop ends because the set only grows.
        var ids = new HashSet<Guid> { id }; bool changed; do { changed = false; foreach (var i in Data.ScheduleItems) if (i.ParentId is { } p && ids.Contains(p)) changed |= ids.Add(i.Id); } while (changed); return ids;
    }
    public void Move(Guid id, Guid project, Guid? parent)
    {
        var all = Descendants(id);
        // Moving under itself or a descendant would make a parent cycle.
        if (parent != null && all.Contains(parent.Value)) throw new InvalidDataException("自分自身や子階層には移動できません。");
        // The whole subtree takes the new project, but only the moved item gets the new parent and
        // a last-place SortOrder.
        Execute("階層移動", w => { foreach (var i in w.ScheduleItems.Where(i => all.Contains(i.Id))) { i.ProjectId = project; i.UpdatedAt = DateTime.UtcNow; } var item = w.ScheduleItems.Single(i => i.Id == id); item.ParentId = parent; item.SortOrder = w.ScheduleItems.Count; });
    }
    public Guid Duplicate(Guid id)
    {
        var all = Descendants(id); var map = all.ToDictionary(i => i, _ => Guid.NewGuid());
        // The ToList copy lets clones be added while iterating. Parents inside the subtree are
        // re-pointed to their copies while the root keeps its original parent; predecessors inside
        // the subtree map to copies and outside ones stay as they are.
        Execute("複製", w => { foreach (var source in w.ScheduleItems.Where(i => all.Contains(i.Id)).ToList()) { var c = WorkspaceFile.Clone(source); c.Id = map[source.Id]; if (source.Id == id) c.Name += "（コピー）"; if (c.ParentId is { } p && map.TryGetValue(p, out var np)) c.ParentId = np; c.PredecessorIds = c.PredecessorIds.Select(p => map.GetValueOrDefault(p, p)).ToList(); c.SortOrder = w.ScheduleItems.Count; c.CreatedAt = c.UpdatedAt = DateTime.UtcNow; w.ScheduleItems.Add(c); } });
        return map[id];
    }
    public void Delete(IEnumerable<Guid> ids)
    {
        // Each requested id expands to its subtree; predecessor links to removed items are
        // stripped and a selection inside them is cleared.
        var all = ids.SelectMany(Descendants).ToHashSet(); Execute("削除", w => { w.ScheduleItems.RemoveAll(i => all.Contains(i.Id)); foreach (var i in w.ScheduleItems) i.PredecessorIds.RemoveAll(all.Contains); if (w.Settings.SelectedItemId is { } s && all.Contains(s)) w.Settings.SelectedItemId = null; });
    }
    public void UpdateItem(ScheduleItem updated)
    {
        var current = Data.ScheduleItems.Single(i => i.Id == updated.Id);
        // Copying the current UpdatedAt keeps the timestamp out of the comparison, so a save with
        // no real change records nothing.
        var candidate = WorkspaceFile.Clone(updated); candidate.UpdatedAt = current.UpdatedAt;
        if (WorkspaceFile.Serialize(current) == WorkspaceFile.Serialize(candidate)) return;
        var changedLocation = current.ProjectId != candidate.ProjectId || current.ParentId != candidate.ParentId;
        var descendants = Descendants(current.Id);
        if (candidate.ParentId != null && descendants.Contains(candidate.ParentId.Value)) throw new InvalidDataException("自分自身や子階層には移動できません。");
        // The stored item is replaced by the candidate object itself; when project or parent
        // changed, every descendant takes the candidate's project.
        Execute("タスク編集", w => { candidate.UpdatedAt = DateTime.UtcNow; w.ScheduleItems[w.ScheduleItems.FindIndex(i => i.Id == candidate.Id)] = candidate; if (changedLocation) foreach (var item in w.ScheduleItems.Where(i => descendants.Contains(i.Id))) item.ProjectId = candidate.ProjectId; });
    }
    public ActionPlan AddActionPlan(string title, DateTime start, DateTime end, ScheduleItem? parentTask = null)
    {
        // Start and end are truncated to midnight.
        var plan = new ActionPlan { Title = title, StartDate = start.Date, EndDate = end.Date, ParentTaskId = parentTask?.Id, ParentProjectId = parentTask?.ProjectId };
        Execute("行動計画の追加", w => w.ActionPlans.Add(plan)); return plan;
    }
    // The app edits the live plan or event before these two calls, so the step restores the state
    // of the last recorded step rather than the already edited data.
    public void UpdateActionPlan(ActionPlan plan) => Execute("行動計画の編集", w => w.ActionPlans[w.ActionPlans.FindIndex(p => p.Id == plan.Id)] = plan, _last);
    public void UpdateActionEvent(ActionEvent ev) => Execute("予定の編集", w => w.ActionEvents[w.ActionEvents.FindIndex(e => e.Id == ev.Id)] = ev, _last);
    public void AddActionEvent(ActionEvent ev) => Execute("予定の追加", w => w.ActionEvents.Add(ev));
    public void DeleteActionEvent(Guid id) => Execute("予定の削除", w => w.ActionEvents.RemoveAll(e => e.Id == id));
    /// <summary>True when the plan's events run outside its parent task; the required range covers both.</summary>
    public bool CheckPlanExceedsParentTask(ActionPlan plan, out ScheduleItem parentTask, out DateTime requiredStart, out DateTime requiredEnd)
    {
        parentTask = Data.ScheduleItems.FirstOrDefault(i => i.Id == plan.ParentTaskId)!;
        var events = Data.ActionEvents.Where(e => e.ActionPlanId == plan.Id).ToList();
        // With no parent task or no events, both dates come back as default and the result is
        // false.
        if (parentTask == null || events.Count == 0) { requiredStart = requiredEnd = default; return false; }
        // Event dates are truncated to midnight but the task's are not; for a task on days 10–20
        // with events 8–12 and 15–22, the range is 8–22 and the result is true.
        requiredStart = events.Select(e => e.StartDate.Date).Append(parentTask.StartDate).Min();
        requiredEnd = events.Select(e => e.EndDate.Date).Append(parentTask.EndDate).Max();
        return requiredStart < parentTask.StartDate || requiredEnd > parentTask.EndDate;
    }
    public void UpdateParentTaskDates(Guid taskId, DateTime start, DateTime end) =>
        Execute("上位タスク期間の更新", w => { var t = w.ScheduleItems.Single(i => i.Id == taskId); t.StartDate = start; t.EndDate = end; t.UpdatedAt = DateTime.UtcNow; });
}
