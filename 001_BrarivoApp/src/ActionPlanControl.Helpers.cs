/*
 * Builds the right-click menus for the plan grid's day-lane cells and date headers, plus helpers
 * for activity colors and icons, event filtering, scrolling and drag cleanup. Each menu action
 * changes the current plan's day-lane assignments, saves the plan through the store, posts a
 * status message and redraws the grid, in that order. Handlers return early when no plan is
 * loaded. The lost-capture handlers share the drag flags and reset them only when a drag is not
 * already being ended.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

public sealed partial class ActionPlanControl : UserControl
{
    /// <summary>
    /// Menu for one slot on one date. The checked member is one in the lane currently shown, so its
    /// entry is bold and marked with a check.
    /// </summary>
    private ContextMenu CreateDayLaneContextMenu(DateTime date, int slotIndex, LaneDefinition currentLane)
    {
        var cm = new ContextMenu();

        var headerItem = new MenuItem
        {
            Header = $"📅 {date:M/d (ddd)} スロット {slotIndex + 1} の担当者",
            IsEnabled = false,
            FontWeight = FontWeights.Bold
        };
        cm.Items.Add(headerItem);
        cm.Items.Add(new Separator());

        // True only for an override on this exact date and slot that carries a lane id. Comparing
        // the Date parts ignores the time of day, and a null plan or list yields false through the
        // == true test.
        var hasAssignment = _plan?.DayLaneAssignments?.Any(a => a.Date.Date == date.Date && a.SlotIndex == slotIndex && a.LaneDefinitionId.HasValue) == true;

        // A. 担当者を変更
        var changeHeader = new MenuItem { Header = "👥 担当者を変更", IsEnabled = false, FontWeight = FontWeights.SemiBold };
        cm.Items.Add(changeHeader);

        // Archived members are hidden unless they belong to the current lane, so an archived
        // member who is still assigned stays visible and checked.
        var targetMembers = W.Members.Where(m => !m.IsArchived || currentLane.MemberIds.Contains(m.Id));
        foreach (var m in targetMembers)
        {
            var isAssigned = currentLane.MemberIds.Contains(m.Id);

            var memberItem = new MenuItem
            {
                Header = (isAssigned ? "✓ " : "   ") + m.Name,
                FontWeight = isAssigned ? FontWeights.Bold : FontWeights.Normal
            };

            var targetMember = m;
            memberItem.Click += (_, _) =>
            {
                if (_plan is null) return;
                // Assignments store a lane id, not a member id, so the chosen member is first
                // turned into a lane through the plan.
                var exactLane = _plan.EnsureLaneForMember(targetMember);
                _plan.SetDayLaneAssignment(date, slotIndex, exactLane.Id);
                _store.UpdateActionPlan(_plan);
                _mainWindow.UpdateStatus($"{date:M/d} のスロット{slotIndex + 1} を「{targetMember.Name}」に変更しました");
                RefreshGrid();
            };
            cm.Items.Add(memberItem);
        }
        cm.Items.Add(new Separator());

        // B. 基本設定に戻す
        var resetItem = new MenuItem { Header = "🔄 計画全体の基本設定に戻す", IsEnabled = hasAssignment };
        resetItem.Click += (_, _) =>
        {
            if (_plan is null) return;
            // A null lane id clears this slot's lane, which the menu presents as a return to the
            // plan-wide base setting.
            _plan.SetDayLaneAssignment(date, slotIndex, null);
            _store.UpdateActionPlan(_plan);
            _mainWindow.UpdateStatus($"{date:M/d} のスロット{slotIndex + 1} を基本設定に戻しました");
            RefreshGrid();
        };
        cm.Items.Add(resetItem);

        // C. 全レーン構成の設定
        var scheduleItem = new MenuItem { Header = $"📅 {date:M/d} の全レーン構成を設定..." };
        scheduleItem.Click += (_, _) => OpenDayLaneSettingsDialog(date);
        cm.Items.Add(scheduleItem);

        // D. メンバー・レーン構成の設定
        var baseSettingsItem = new MenuItem { Header = "⚙ 計画全体の基本メンバー・レーン設定..." };
        baseSettingsItem.Click += (_, _) => OpenLaneMembersDialog();
        cm.Items.Add(baseSettingsItem);

        return cm;
    }

    private ContextMenu CreateDateHeaderContextMenu(DateTime date)
    {
        var cm = new ContextMenu();

        var headerItem = new MenuItem
        {
            Header = $"📅 {date:M/d (ddd)} のレーン設定",
            IsEnabled = false,
            FontWeight = FontWeights.Bold
        };
        cm.Items.Add(headerItem);
        cm.Items.Add(new Separator());

        var scheduleItem = new MenuItem { Header = $"📅 {date:M/d} の全レーン担当者を設定..." };
        scheduleItem.Click += (_, _) => OpenDayLaneSettingsDialog(date);
        cm.Items.Add(scheduleItem);

        // Unlike the slot menu, any entry on this date counts, whatever its slot and even without
        // a lane id.
        var hasAnyAssignment = _plan?.DayLaneAssignments?.Any(a => a.Date.Date == date.Date) == true;
        var resetAllItem = new MenuItem { Header = $"🔄 {date:M/d} の全レーンを基本設定に戻す", IsEnabled = hasAnyAssignment };
        resetAllItem.Click += (_, _) =>
        {
            if (_plan is null) return;
            _plan.ClearDayLaneAssignments(date);
            _store.UpdateActionPlan(_plan);
            _mainWindow.UpdateStatus($"{date:M/d} のレーン割り当てを基本設定に戻しました");
            RefreshGrid();
        };
        cm.Items.Add(resetAllItem);

        cm.Items.Add(new Separator());

        var baseSettingsItem = new MenuItem { Header = "⚙ 計画全体の基本メンバー・レーン設定..." };
        baseSettingsItem.Click += (_, _) => OpenLaneMembersDialog();
        cm.Items.Add(baseSettingsItem);

        return cm;
    }

    /// <summary>
    /// Returns a hex color string: a pale tint when isBackground is set, else the strong shade. For
    /// example, "食事" with isBackground true gives "#FAEDE4". "会議" and "打合せ" share one palette, and
    /// null or unknown activities fall to the gray-blue default.
    /// </summary>
    private static string GetActivityColor(string? act, bool isBackground = false)
    {
        return act switch
        {
            "移動" => isBackground ? "#E8F0F7" : "#5B8FB9",
            "訪問" => isBackground ? "#E4EFEF" : "#4E8D91",
            "会議" => isBackground ? "#F7F2E6" : "#B69A55",
            "工場見学" => isBackground ? "#EFEBF5" : "#8D78A5",
            "作業" => isBackground ? "#EAF2EA" : "#6D9373",
            "打合せ" => isBackground ? "#F7F2E6" : "#B69A55",
            "食事" => isBackground ? "#FAEDE4" : "#D08B5B",
            "宿泊" => isBackground ? "#FBECEB" : "#C9786D",
            _ => isBackground ? "#EDECE8" : "#728F9E"
        };
    }

    private static string GetActivityIcon(string? act)
    {
        return act switch
        {
            "移動" => "✈",
            "訪問" => "🏛",
            "会議" => "👥",
            "工場見学" => "🏭",
            "作業" => "📝",
            "打合せ" => "📁",
            "食事" => "🍴",
            "宿泊" => "🛏",
            _ => "📌"
        };
    }

    /// <summary>
    /// Parses a hex string such as "#5B8FB9" into a brush on every call.
    /// </summary>
    private static Brush Brush(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;

    /// <summary>
    /// These three helpers dereference _plan without a check, so they may only be called while a
    /// plan is loaded.
    /// </summary>
    private bool IsParentTask(ScheduleItem i) => i.Id == _plan!.ParentTaskId;

    private bool IsParentProject(Project p) => p.Id == _plan!.ParentProjectId;

    private bool BelongsToPlan(ActionEvent e) => e.ActionPlanId == _plan!.Id;

    /// <summary>The workspace as the calendar shows it: the plan's events that pass both filters.</summary>
    private Workspace _filteredWorkspace => new() { ActionEvents = W.ActionEvents.Where(e => BelongsToPlan(e) && MatchesFilter(e)).ToList() };

    /// <summary>
    /// Records a period or page-break drag, made on the live plan, as one undo step. Errors stay in
    /// the returned task.
    /// </summary>
    private async Task AutoSaveAsync()
    {
        // Yielding lets pending dispatcher work run before the save. The plan is checked again
        // afterwards because it may have been unloaded in the meantime.
        await System.Windows.Threading.Dispatcher.Yield();
        if (_plan == null) return;
        _store.UpdateActionPlan(_plan);
        _mainWindow.UpdateStatus();
    }

    private bool MatchesFilter(ActionEvent e)
    {
        // A null participant filter skips this test. An event passes only when it passes both
        // tests.
        if (_filterParticipant is { } pId && !e.ParticipantIds.Contains(pId))
        {
            return false;
        }

        // "すべて" means no activity filter.
        if (_filterActivity != "すべて" && e.ActivityType != _filterActivity)
        {
            return false;
        }

        return true;
    }

    private void ScrollToPlanStart()
    {
        // The plan's first day comes after BufferBeforeDays buffer columns. For example, 7 buffer
        // days at 40 px per column scroll to offset 280.
        _gridScroll.ScrollToHorizontalOffset(BufferBeforeDays * _colWidth);
    }

    private void OnStartHandleLostMouseCapture(object s, MouseEventArgs e)
    {
        // When a drag is being ended on purpose, the flag makes this handler stand back. Otherwise
        // a lost capture cancels the boundary drag and redraws.
        if (_isEndingRangeBoundaryDrag)
        {
            return;
        }

        _isDraggingRangeBoundary = false;
        _isDraggingStartBoundary = false;
        RefreshGrid();
    }

    private void OnEndHandleLostMouseCapture(object s, MouseEventArgs e)
    {
        // Same cleanup as the start handle, and it clears both boundary flags.
        if (_isEndingRangeBoundaryDrag)
        {
            return;
        }

        _isDraggingRangeBoundary = false;
        _isDraggingStartBoundary = false;
        RefreshGrid();
    }

    private void OnPageBreakHandleLostMouseCapture(object s, MouseEventArgs e)
    {
        // Page-break version of the same guard. It also forgets which break was being dragged.
        if (_isEndingPageBreakDrag)
        {
            return;
        }

        _isDraggingPageBreak = false;
        _draggedPageBreakDate = null;
        RefreshGrid();
    }
}
