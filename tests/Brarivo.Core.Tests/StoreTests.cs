/*
 * Tests WorkspaceStore, which wraps a workspace and applies edits as undoable steps. It tracks
 * whether the data differs from the last point marked as saved. The tests cover add, move,
 * duplicate, delete and item updates, and refused edits that must leave no step and no dirty
 * state.
 */
using Brarivo.Core;

namespace Brarivo.Core.Tests;

public class StoreTests
{
    /// <summary>
    /// Opens the sample data and returns the first group together with its first child item.
    /// </summary>
    static (WorkspaceStore S, ScheduleItem Group, ScheduleItem Task) Open()
    {
        var s = new WorkspaceStore(Sample.Create()); var g = s.Data.ScheduleItems.First(i => i.Type == ItemType.Group);
        return (s, g, s.Data.ScheduleItems.First(i => i.ParentId == g.Id));
    }
    static ScheduleItem Get(WorkspaceStore s, Guid id) => s.Data.ScheduleItems.Single(i => i.Id == id);

    [Fact]
    public void AddUndoRedoTrackTheDirtyState()
    {
        var (s, g, _) = Open(); var count = s.Data.ScheduleItems.Count;
        var item = s.Add(g.ProjectId, g.Id, ItemType.Milestone);
        // A new milestone takes the group's start date as both its start and end, and takes the
        // group's category.
        Assert.True(s.IsDirty); Assert.Equal((g.StartDate, g.StartDate, g.Category), (item.StartDate, item.EndDate, item.Category));
        // Undoing back to the saved state clears IsDirty, and RedoLabel names the undone step.
        s.Undo(); Assert.Equal(count, s.Data.ScheduleItems.Count); Assert.False(s.IsDirty); Assert.Equal("追加", s.RedoLabel);
        s.Redo(); Assert.Equal(item.Name, Get(s, item.Id).Name); Assert.True(s.IsDirty);
        s.MarkSaved(); Assert.False(s.IsDirty);
        // Making a new edit after an undo clears the redo history.
        s.Undo(); s.Add(g.ProjectId, null, ItemType.Task); Assert.False(s.CanRedo);
    }

    [Fact]
    public void MoveCarriesTheSubtreeToTheNewProject()
    {
        var (s, g, t) = Open(); var from = g.ProjectId; var to = s.Data.Projects[1].Id;
        // Moving a group to another project with no parent carries the ProjectId of its children
        // along. Undo restores the child's old project.
        s.Move(g.Id, to, null);
        Assert.Equal([to], s.Data.ScheduleItems.Where(i => i.Id == g.Id || i.ParentId == g.Id).Select(i => i.ProjectId).Distinct());
        s.Undo(); Assert.Equal(from, Get(s, t.Id).ProjectId);
    }

    [Fact]
    public void MovingUnderItselfOrItsOwnChildIsRefused()
    {
        var (s, g, _) = Open(); var child = s.Add(g.ProjectId, g.Id, ItemType.Group); s.MarkSaved();
        // Moving a group under its own child or under itself throws, and so does an update that
        // sets its parent to its child. IsDirty staying false shows none of these left a step.
        Assert.Throws<InvalidDataException>(() => s.Move(g.Id, g.ProjectId, child.Id));
        Assert.Throws<InvalidDataException>(() => s.Move(g.Id, g.ProjectId, g.Id));
        var edit = WorkspaceFile.Clone(g); edit.ParentId = child.Id;
        Assert.Throws<InvalidDataException>(() => s.UpdateItem(edit));
        Assert.False(s.IsDirty);
    }

    [Fact]
    public void DuplicateCopiesTheSubtreeWithItsInnerLinks()
    {
        var (s, g, _) = Open(); var count = s.Data.ScheduleItems.Count;
        // Duplicate returns the new group's id. The count grows by 4, the group plus its 3
        // children, and predecessor links in the copy point only at copied children.
        var copy = s.Duplicate(g.Id);
        var children = s.Data.ScheduleItems.Where(i => i.ParentId == copy).ToList();
        Assert.Equal(count + 4, s.Data.ScheduleItems.Count); Assert.Equal(3, children.Count);
        Assert.Equal(g.Name + "（コピー）", Get(s, copy).Name);
        Assert.All(children.SelectMany(c => c.PredecessorIds), p => Assert.Contains(children, c => c.Id == p));
    }

    [Fact]
    public void DeleteRemovesTheSubtreeLinksAndSelection()
    {
        // The sample data starts with this task selected. Deleting it also strips it from other
        // items' predecessor lists and clears the selection.
        var (s, g, t) = Open(); Assert.Equal(t.Id, s.Data.Settings.SelectedItemId);
        s.Delete([t.Id]);
        Assert.DoesNotContain(s.Data.ScheduleItems, i => i.Id == t.Id || i.PredecessorIds.Contains(t.Id));
        Assert.Null(s.Data.Settings.SelectedItemId);
        // Deleting a group removes its children. Undoing both deletes brings back the predecessor
        // links.
        s.Delete([g.Id]); Assert.DoesNotContain(s.Data.ScheduleItems, i => i.Id == g.Id || i.ParentId == g.Id);
        s.Undo(); s.Undo(); Assert.Contains(s.Data.ScheduleItems, i => i.PredecessorIds.Contains(t.Id));
    }

    [Fact]
    public void UpdateItemRecordsOneStepAndIgnoresNoChange()
    {
        var (s, _, t) = Open(); var name = t.Name;
        // Passing an unchanged clone records no step. A real change records one labelled step, and
        // undoing it returns to clean.
        s.UpdateItem(WorkspaceFile.Clone(t)); Assert.False(s.CanUndo);
        var edit = WorkspaceFile.Clone(t); edit.Name = "変更"; s.UpdateItem(edit);
        Assert.Equal("変更", Get(s, t.Id).Name); Assert.Equal("タスク編集", s.UndoLabel);
        s.Undo(); Assert.Equal(name, Get(s, t.Id).Name); Assert.False(s.IsDirty);
    }

    [Fact]
    public void AnEditThatFailsValidationIsRolledBack()
    {
        // Progress 150 fails validation. The stored item, the undo history and the dirty flag must
        // all stay as they were.
        var (s, _, t) = Open(); var edit = WorkspaceFile.Clone(t); edit.Progress = 150;
        Assert.Throws<InvalidDataException>(() => s.UpdateItem(edit));
        Assert.Equal(t.Progress, Get(s, t.Id).Progress); Assert.False(s.IsDirty); Assert.False(s.CanUndo);
    }
}
