/*
 * Turns mouse and button input on the action-plan time grid into stored schedule changes, and
 * fills the event list and summary counts below the grid. Canvas positions become a day column, a
 * lane and a snapped time, all derived from _colWidth, HourHeight and the plan's display hours and
 * SnapMinutes. Drag state lives in shared fields (_dragContainer, _dragEvent, _dragMode,
 * _dragHasMoved, _isCopyDrag, _isEndingDrag); EndDrag or CancelDrag always clear them and then
 * rebuild the grid. Every edit writes through _store, then calls CheckExceedsParentTask where the
 * dates may have moved, and then reselects the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Brarivo.Core;

namespace Brarivo.App;

public sealed partial class ActionPlanControl : UserControl
{
    private void RefreshBottomListAndSummary(List<ActionEvent> filtered, List<ActionEvent> all)
    {
        // Events are sorted by start date, then by start time, and an all-day event counts as
        // midnight, so it lists first on its day. Each row is an anonymous projection, and a
        // participant id with no matching member adds an empty name between separators.
        var list = filtered
            .OrderBy(e => e.StartDate)
            .ThenBy(e => e.StartTime ?? TimeSpan.Zero)
            .Select(e => new
            {
                e.Id,
                Start = e.StartTime.HasValue ? $"{e.StartDate:M/d (ddd)} {e.StartTime:hh\\:mm}" : $"{e.StartDate:M/d (ddd)} (終日)",
                End = e.EndTime.HasValue ? $"{e.EndDate:M/d (ddd)} {e.EndTime:hh\\:mm}" : $"{e.EndDate:M/d (ddd)} (終日)",
                e.Title,
                Participants = string.Join("・", e.ParticipantIds.Select(id => W.Members.FirstOrDefault(m => m.Id == id)?.Name ?? "")),
                e.Location,
                e.ActivityType
            })
            .ToList();

        // The grid holds anonymous objects, not events, so EventsGrid_SelectionChanged must read
        // Id dynamically and look the event up again.
        _eventsGrid.ItemsSource = list;

        // The summary is computed from all events rather than the filtered ones, so its counts can
        // exceed the rows shown. Each participant is counted once however many events they are in.
        var participantCount = all.SelectMany(e => e.ParticipantIds).Distinct().Count();
        int totalCount = all.Count;
        // The move and stay counts match ActivityType exactly against these literals, so any other
        // spelling is not counted.
        int moveCount = all.Count(e => e.ActivityType == "移動");
        int stayCount = all.Count(e => e.ActivityType == "宿泊");

        _summaryParticipantText.Text = $"{participantCount} 名";
        _summaryCountText.Text = $"{totalCount} 件";
        _summaryMoveText.Text = $"{moveCount} 件";
        _summaryStayText.Text = $"{stayCount} 件";
    }

    private void EventsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_eventsGrid.SelectedItem != null)
        {
            // dynamic is needed because the row type is anonymous; the Guid is then used to find
            // the stored event, so edits act on real data rather than the display copy.
            dynamic sel = _eventsGrid.SelectedItem;
            Guid id = sel.Id;
            var ev = W.ActionEvents.FirstOrDefault(x => x.Id == id);
            if (ev != null) SelectEvent(ev, refreshVisuals: true);
        }
    }

    // Canvasの空白領域をダブルクリックでクリック位置から1時間の予定を即時生成・編集状態にする
    private void GridCanvas_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A single click does nothing here; only the second click of a double click creates an
        // event, and only while a plan is loaded.
        if (e.ClickCount == 2 && _plan != null)
        {
            var pos = e.GetPosition(_gridCanvas);
            CreateEventAtPosition(pos);
        }
    }

    private void CreateEventAtPosition(Point pos)
    {
        if (_plan == null) return;
        double hourHeight = HourHeight;
        int displayStartHour = _plan.DisplayStartTime.Hours;

        // 日付の算出
        int dayIndex = Math.Clamp((int)(pos.X / _colWidth), 0, _totalViewDays - 1);
        var eventDate = _viewStartDate.AddDays(dayIndex);

        // レーンの取得
        var lanes = _plan.GetLanesForDate(eventDate);
        // A day without lanes gets a temporary lane, so the lane index math below always has at
        // least one lane to pick.
        if (lanes.Count == 0) lanes = new List<LaneDefinition> { new LaneDefinition { DisplayName = "通常" } };
        int laneCount = Math.Max(1, lanes.Count);
        double laneWidth = _colWidth / laneCount;
        // Continuing the example with 2 lanes: laneWidth is 100 and (450 - 400) / 100 gives lane
        // 0.
        int laneIndex = Math.Clamp((int)((pos.X - dayIndex * _colWidth) / laneWidth), 0, laneCount - 1);
        var targetLane = lanes[laneIndex];

        // クリック位置から時刻を算出（クリック開始時刻に最も近いスナップ刻みへ四捨五入）
        int totalMinutesFromStart = (int)Math.Round(Math.Max(0, pos.Y / hourHeight) * 60 / _plan.SnapMinutes) * _plan.SnapMinutes;
        var startTime = TimeSpan.FromHours(displayStartHour) + TimeSpan.FromMinutes(totalMinutesFromStart);

        // 表示範囲内に丸める（範囲外でも下にはみ出さないように）
        if (startTime < _plan.DisplayStartTime) startTime = _plan.DisplayStartTime;
        // Pulls the start back so a full hour fits before DisplayEndTime; the next check stops a
        // display range shorter than an hour from giving a negative start.
        if (startTime > _plan.DisplayEndTime - TimeSpan.FromHours(1)) startTime = _plan.DisplayEndTime - TimeSpan.FromHours(1);
        if (startTime < TimeSpan.Zero) startTime = TimeSpan.Zero;

        var endTime = startTime.Add(TimeSpan.FromHours(1));
        // Trims the end if the range is too short for an hour after the start.
        if (endTime > _plan.DisplayEndTime) endTime = _plan.DisplayEndTime;

        var ev = new ActionEvent
        {
            ActionPlanId = _plan.Id,
            Title = "新しい予定",
            StartDate = eventDate,
            EndDate = eventDate,
            StartTime = startTime,
            EndTime = endTime,
            ActivityType = "訪問",
            LaneId = targetLane.Id,
            ParticipantIds = targetLane.MemberIds.Count > 0 ? new List<Guid> { targetLane.MemberIds[0] } : _plan.Members.Take(1).ToList()
        };

        _store.AddActionEvent(ev);
        SelectEvent(ev, refreshVisuals: true);
    }

    private void EndDrag(FrameworkElement container, ActionEvent ev)
    {
        // _isEndingDrag blocks re-entry from the mouse-up and cancel paths while this runs, and a
        // container mismatch ignores a call for a drag that has already ended.
        if (_isEndingDrag || _dragContainer != container) return;
        _isEndingDrag = true;
        try
        {
            Panel.SetZIndex(container, 0);
            // A click without movement changes no data, but the finally block still resets the
            // drag state and rebuilds the grid.
            if (!_dragHasMoved || _plan == null)
            {
                return;
            }

            double hourHeight = HourHeight;

            int displayStartHour = _plan.DisplayStartTime.Hours;

            // 上下端のドラッグによるリサイズ（リサイズ中はドロップの有無に関わらず日付・レーンを引き継ぐ）
            if (_dragMode == "ResizeTop")
            {
                double newTop = Canvas.GetTop(container);
                // The container's current top, already moved by the drag, is converted back to
                // snapped minutes in the same way as in CreateEventAtPosition.
                int totalMinutesFromStart = (int)Math.Round(Math.Max(0, newTop) / hourHeight * 60 / _plan.SnapMinutes) * _plan.SnapMinutes;
                var newStart = TimeSpan.FromHours(displayStartHour) + TimeSpan.FromMinutes(totalMinutesFromStart);

                if (newStart < _plan.DisplayStartTime) newStart = _plan.DisplayStartTime;

                // 下端より前に収める
                var currentEnd = ev.EndTime ?? _originalEndTime;
                if (newStart >= currentEnd)
                {
                    // Keeps the event at least one snap long, for example an end of 10:00 with a
                    // 15-minute snap gives a start of 9:45.
                    newStart = currentEnd.Subtract(TimeSpan.FromMinutes(_plan.SnapMinutes));
                    if (newStart < TimeSpan.Zero) newStart = TimeSpan.Zero;
                }

                var updated = WorkspaceFile.Clone(ev);
                updated.StartTime = newStart;
                _store.UpdateActionEvent(updated);

                CheckExceedsParentTask();
                SelectEvent(updated);
            }
            else if (_dragMode == "ResizeBottom")
            {
                double newHeight = container.Height;
                // The height becomes a snapped duration of at least one snap, added to the
                // unchanged start time.
                int durationMinutes = (int)Math.Round(newHeight / hourHeight * 60 / _plan.SnapMinutes) * _plan.SnapMinutes;
                durationMinutes = Math.Max(_plan.SnapMinutes, durationMinutes);

                var startTime = ev.StartTime ?? _originalStartTime;
                var newEnd = startTime.Add(TimeSpan.FromMinutes(durationMinutes));
                if (newEnd > _plan.DisplayEndTime) newEnd = _plan.DisplayEndTime;
                // If clamping to DisplayEndTime left no positive duration, the end becomes one
                // snap after the start.
                if (newEnd <= startTime) newEnd = startTime.Add(TimeSpan.FromMinutes(_plan.SnapMinutes));

                var updated = WorkspaceFile.Clone(ev);
                updated.EndTime = newEnd;
                _store.UpdateActionEvent(updated);

                CheckExceedsParentTask();
                SelectEvent(updated);
            }
            else if (_dragMode == "Move")
            {
                double newLeft = Canvas.GetLeft(container);
                double newTop = Canvas.GetTop(container);

                // The drop point is the block's horizontal centre, or 10 px in for narrow blocks,
                // so a block mostly inside a column lands there. Example: width 120 gives left +
                // 60.
                double dropX = newLeft + Math.Max(10, container.Width / 2);
                int newDayIndex = Math.Clamp((int)(dropX / _colWidth), 0, _totalViewDays - 1);
                var newDate = _viewStartDate.AddDays(newDayIndex);

                // 新しい日付の適用レーンを取得
                var lanes = _plan.GetLanesForDate(newDate);
                // Lanes fall back from the day's own lanes to the plan-wide lanes and then to a
                // temporary lane.
                if (lanes.Count == 0) lanes = _plan.LaneDefinitions;
                if (lanes.Count == 0) lanes = new List<LaneDefinition> { new LaneDefinition { DisplayName = "通常" } };

                int laneCount = Math.Max(1, lanes.Count);
                double laneWidth = _colWidth / laneCount;
                int newLaneIndex = Math.Clamp((int)((dropX - newDayIndex * _colWidth) / laneWidth), 0, laneCount - 1);
                var newLane = lanes[newLaneIndex];

                // 時刻の計算
                int totalMinutesFromStart = (int)Math.Round(Math.Max(0, newTop) / hourHeight * 60 / _plan.SnapMinutes) * _plan.SnapMinutes;
                var newStart = TimeSpan.FromHours(displayStartHour) + TimeSpan.FromMinutes(totalMinutesFromStart);
                // The duration comes from the times saved when the drag began, so a move keeps the
                // event's length; a zero or negative length becomes one hour.
                var activeDuration = _originalEndTime - _originalStartTime;
                if (activeDuration <= TimeSpan.Zero) activeDuration = TimeSpan.FromHours(1);

                if (newStart < _plan.DisplayStartTime) newStart = _plan.DisplayStartTime;
                // If the block would overrun DisplayEndTime, it slides up to end there; a duration
                // longer than the whole range pins the start to DisplayStartTime.
                if (newStart.Add(activeDuration) > _plan.DisplayEndTime)
                {
                    newStart = _plan.DisplayEndTime - activeDuration;
                    if (newStart < _plan.DisplayStartTime) newStart = _plan.DisplayStartTime;
                }

                var newEnd = newStart.Add(activeDuration);

                // Ctrl is read at release time, so pressing it just before dropping also makes a
                // copy.
                if (_isCopyDrag || (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    var clone = WorkspaceFile.Clone(ev);
                    clone.Id = Guid.NewGuid();
                    clone.StartDate = newDate;
                    clone.EndDate = newDate;
                    clone.StartTime = newStart;
                    clone.EndTime = newEnd;
                    clone.LaneId = newLane.Id;
                    // Only events with at most one participant move to the new lane's first
                    // member; events with several participants keep their list.
                    if (ev.ParticipantIds.Count <= 1 && newLane.MemberIds.Count > 0)
                    {
                        clone.ParticipantIds = new List<Guid> { newLane.MemberIds[0] };
                    }
                    _store.AddActionEvent(clone);
                    CheckExceedsParentTask();
                    _mainWindow.UpdateStatus("予定「" + clone.Title + "」を複製しました");
                    SelectEvent(clone);
                }
                else
                {
                    var updated = WorkspaceFile.Clone(ev);
                    updated.StartDate = newDate;
                    updated.EndDate = newDate;
                    updated.StartTime = newStart;
                    updated.EndTime = newEnd;
                    updated.LaneId = newLane.Id;
                    if (ev.ParticipantIds.Count <= 1 && newLane.MemberIds.Count > 0)
                    {
                        updated.ParticipantIds = new List<Guid> { newLane.MemberIds[0] };
                    }
                    _store.UpdateActionEvent(updated);

                    CheckExceedsParentTask();
                    SelectEvent(updated);
                }
            }
        }
        finally
        {
            // All drag fields are reset even when the branches above throw. RefreshGrid then
            // rebuilds every block from stored data, which discards the positions left over from
            // dragging.
            if (container.IsMouseCaptured) container.ReleaseMouseCapture();
            _dragMode = "Move";
            _dragHasMoved = false;
            _isCopyDrag = false;
            _dragEvent = null;
            _dragContainer = null;
            _isEndingDrag = false;
            RefreshGrid();
        }
    }

    private void CancelDrag(FrameworkElement container, ActionEvent ev)
    {
        // Unlike EndDrag, this does not set _isEndingDrag, and any exception during cleanup is
        // swallowed.
        if (_isEndingDrag || _dragContainer != container) return;
        try
        {
            if (container.IsMouseCaptured) container.ReleaseMouseCapture();
            Panel.SetZIndex(container, 0);
            _dragMode = "Move";
            _dragHasMoved = false;
            _isCopyDrag = false;
            _dragEvent = null;
            _dragContainer = null;
            RefreshGrid();
        }
        catch { }
    }

    private void GridCanvas_MouseMove(object sender, MouseEventArgs e) { }
    private void GridCanvas_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // A release that moved the event saves it; a release without movement only clears the drag
        // state.
        if (_isEndingDrag) return;
        if (_dragContainer != null)
        {
            if (_dragHasMoved && _dragEvent != null)
            {
                EndDrag(_dragContainer, _dragEvent);
            }
            else
            {
                CancelDrag(_dragContainer, _dragEvent!);
            }
        }
    }

    // --- 右カラムの詳細編集操作 ---
    private void OnSaveEventClicked()
    {
        if (_selectedEvent == null || _plan == null) return;

        string title = _editTitle.Text.Trim();
        // The title is checked after trimming, and an empty title stops the save with a warning.
        if (string.IsNullOrWhiteSpace(title))
        {
            Dialogs.Show(_mainWindow, "タイトルを入力してください。", "Brarivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var updated = WorkspaceFile.Clone(_selectedEvent);
        updated.Title = title;
        updated.ActivityType = _editActivity.SelectedItem?.ToString() ?? "移動";
        updated.StartDate = _editStartDate.SelectedDate ?? updated.StartDate;
        // An empty end-date picker falls back to the start date, not to the event's earlier end
        // date.
        updated.EndDate = _editEndDate.SelectedDate ?? updated.StartDate;

        if (_editTimeFixedCheck.IsChecked == true)
        {
            // New times apply only if both combo values parse as TimeSpan; otherwise the event
            // keeps its stored times.
            if (TimeSpan.TryParse(_editStartTime.SelectedItem?.ToString(), out var stime))
                if (TimeSpan.TryParse(_editEndTime.SelectedItem?.ToString(), out var etime))
                {
                    updated.StartTime = stime;
                    updated.EndTime = etime;
                }
        }
        else
        {
            // Unticking the fixed-time box makes the event all-day by clearing both times.
            updated.StartTime = null;
            updated.EndTime = null;
        }

        updated.ParticipantIds = _selectedParticipantIds.ToList();
        updated.Location = _editLocation.Text.Trim();
        updated.Memo = _editMemo.Text.Trim();

        // _selectedEvent is replaced before the store update, so the detail panel refers to the
        // saved copy.
        _selectedEvent = updated;
        _store.UpdateActionEvent(updated);

        CheckExceedsParentTask();

        RefreshGrid();
    }

    private void OnDeleteEventClicked()
    {
        if (_selectedEvent == null) return;
        // Deletion needs a Yes in the dialog; afterwards the selection is cleared and the detail
        // panel hidden.
        if (Dialogs.Show(_mainWindow, "予定「" + _selectedEvent.Title + "」を削除しますか？", "Brarivo", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _store.DeleteActionEvent(_selectedEvent.Id);
            _selectedEvent = null;
            _detailPanel.Visibility = Visibility.Collapsed;
            RefreshGrid();
        }
    }

    private void OnCopyEventClicked()
    {
        if (_selectedEvent == null || _plan == null) return;
        // The copy keeps the date, times, lane and participants; it only gets a new Id and a title
        // suffix.
        var clone = WorkspaceFile.Clone(_selectedEvent);
        clone.Id = Guid.NewGuid();
        clone.Title += " (コピー)";
        _store.AddActionEvent(clone);
        SelectEvent(clone, refreshVisuals: true);
    }

    private void OnNewEventClicked()
    {
        if (_plan == null) return;
        
        // A new event starts on the plan's first day from 9:00 to 10:00 with no lane set, whatever
        // the display hours are.
        var ev = new ActionEvent
        {
            ActionPlanId = _plan.Id,
            Title = "新しい予定",
            StartDate = _plan.StartDate,
            EndDate = _plan.StartDate,
            StartTime = new TimeSpan(9, 0, 0),
            EndTime = new TimeSpan(10, 0, 0),
            ActivityType = "訪問",
            ParticipantIds = _plan.Members.Take(1).ToList()
        };
        _store.AddActionEvent(ev);
        SelectEvent(ev, refreshVisuals: true);
    }

    private void CheckExceedsParentTask()
    {
        if (_plan == null) return;
        // The store reports whether the plan's events fall outside the parent task, and gives the
        // range the parent would need to cover them.
        if (_store.CheckPlanExceedsParentTask(_plan, out var parentTask, out var requiredStart, out var requiredEnd))
        {
            var msg = $"詳細スケジュールが上位タスク（{parentTask.Name}）の期間（{parentTask.StartDate:yyyy/MM/dd} ～ {parentTask.EndDate:yyyy/MM/dd}）を超えています。\n" +
                      $"上位タスクの期間を {requiredStart:yyyy/MM/dd} ～ {requiredEnd:yyyy/MM/dd} まで変更しますか？";
            if (Dialogs.Show(_mainWindow, msg, "上位タスク期間の更新確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // A single-day parent (milestone, event, manufacturing start) refuses a range; the
                // store then rolls back to a new copy of the data, so the plan is reloaded.
                if (!_mainWindow.Run(() => _store.UpdateParentTaskDates(parentTask.Id, requiredStart, requiredEnd))) Refresh();
            }
        }
    }

    private void OnReturnToParentClicked()
    {
        // Goes to the parent task when the plan has one, otherwise to the schedule view.
        if (_plan?.ParentTaskId.HasValue == true)
        {
            _mainWindow.NavigateToTask(_plan.ParentTaskId.Value);
        }
        else
        {
            _mainWindow.NavigateToSchedule();
        }
    }

    private void OnExportClicked()
    {
        if (_plan == null) return;
        _mainWindow.ShowOutputForActionPlan(_plan);
    }

    private void OpenSettingsDialog()
    {
        if (_plan == null) return;
        var dlg = new ActionPlanSettingsDialog(_mainWindow, _plan);
        // The display is refreshed only when the dialog returns true; a cancelled dialog leaves
        // the grid as it was.
        if (dlg.ShowDialog() == true)
        {
            RefreshBreadcrumb();
            RefreshGrid();
        }
    }

    private void OpenLaneMembersDialog()
    {
        if (_plan == null) return;
        var dlg = new ActionPlanLaneDialog(_mainWindow, _plan);
        if (dlg.ShowDialog() == true)
        {
            RefreshGrid();
        }
    }

    private void OpenDayLaneSettingsDialog(DateTime date)
    {
        if (_plan == null) return;
        var dlg = new DayLaneSettingsDialog(_mainWindow, _plan, date);
        if (dlg.ShowDialog() == true)
        {
            RefreshGrid();
        }
    }
}
