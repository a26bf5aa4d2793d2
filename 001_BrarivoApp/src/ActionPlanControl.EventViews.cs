/*
 * Builds the WPF visuals for one action event in the plan grid: a right-click menu, a compact
 * chip, a timed block that can be dragged and resized, and the detail panel with its participant
 * chips. These pieces share the control's fields: _selectedEvent drives highlighting and the
 * detail panel, _clipboardEvent holds a copy for pasting, _selectedParticipantIds is the panel's
 * working list, and the _drag* fields carry one drag at a time. A drag runs in order:
 * MouseLeftButtonDown records the start state and captures the mouse, MouseMove changes only the
 * on-screen geometry once the pointer passes a small threshold, and MouseLeftButtonUp hands over
 * to EndDrag. Menu actions write through _store and then call SelectEvent, which redraws the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

public sealed partial class ActionPlanControl : UserControl
{
    /// <summary>
    /// A new menu is built for each chip or block, and every handler closes over this ev, so each
    /// action applies to the event the menu was opened on.
    /// </summary>
    private ContextMenu CreateEventContextMenu(ActionEvent ev)
    {
        var menu = new ContextMenu();

        // Copy (Ctrl+C)
        var copyItem = new MenuItem { Header = "📋 コピー (Ctrl+C)" };
        copyItem.Click += (_, _) =>
        {
            // Copy only stores a clone in _clipboardEvent for a later paste; the store is not
            // changed until the paste.
            _clipboardEvent = WorkspaceFile.Clone(ev);
            _mainWindow.UpdateStatus($"予定「{ev.Title}」をコピーしました（Ctrl+Vで貼り付け）");
        };
        menu.Items.Add(copyItem);

        // Duplicate (複製)
        var dupItem = new MenuItem { Header = "📄 複製" };
        dupItem.Click += (_, _) =>
        {
            // The duplicate gets a new Id and starts where the original ends, with the same
            // length. For example, 13:00–14:30 becomes 14:30–16:00. An event without both times
            // keeps its original dates and times.
            var copy = WorkspaceFile.Clone(ev);
            copy.Id = Guid.NewGuid();
            copy.Title = ev.Title + " (コピー)";
            if (copy.EndTime != null && copy.StartTime != null)
            {
                var dur = copy.EndTime.Value - copy.StartTime.Value;
                copy.StartTime = copy.EndTime.Value;
                copy.EndTime = copy.StartTime.Value.Add(dur);
                // If the shifted end passes 24 hours, the copy moves to the next day at
                // 09:00–10:00 as a single-day event. For example, 22:00–23:30 would become
                // 23:30–25:00, so it moves. An end of exactly 24:00 is kept.
                if (copy.EndTime.Value > TimeSpan.FromHours(24))
                {
                    copy.StartDate = copy.StartDate.AddDays(1);
                    copy.EndDate = copy.StartDate;
                    copy.StartTime = new TimeSpan(9, 0, 0);
                    copy.EndTime = new TimeSpan(10, 0, 0);
                }
            }
            _store.AddActionEvent(copy);
            SelectEvent(copy, true);
        };
        menu.Items.Add(dupItem);

        menu.Items.Add(new Separator());

        // Participant
        var partItem = new MenuItem { Header = "👥 担当者を変更" };
        // Archived members are hidden unless already assigned, so the current assignee still
        // appears with its check mark.
        foreach (var m in W.Members.Where(m => !m.IsArchived || ev.ParticipantIds.Contains(m.Id)))
        {
            var isCurrent = ev.ParticipantIds.Contains(m.Id);
            var mItem = new MenuItem
            {
                Header = isCurrent ? $"✓ {m.Name}" : m.Name,
                FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal
            };
            var targetMemberId = m.Id;
            mItem.Click += (_, _) =>
            {
                // The participant list is replaced, so an event with several participants ends up
                // with just this one. The lane moves to the first lane that lists the member. If
                // no lane lists the member, the lane stays as it was.
                ev.ParticipantIds = new List<Guid> { targetMemberId };
                if (_plan != null)
                {
                    var targetLane = _plan.LaneDefinitions.FirstOrDefault(ld => ld.MemberIds.Contains(targetMemberId));
                    if (targetLane != null) ev.LaneId = targetLane.Id;
                }
                _store.UpdateActionEvent(ev);
                SelectEvent(ev, true);
            };
            partItem.Items.Add(mItem);
        }
        menu.Items.Add(partItem);

        // Activity Type
        var actItem = new MenuItem { Header = "🏷 種別を変更" };
        // The list of types is fixed, so an event whose type is not in it shows no check mark.
        string[] types = new[] { "訪問", "Web会議", "移動", "社内打合せ", "宿泊", "作業", "その他" };
        foreach (var type in types)
        {
            bool isCurrent = ev.ActivityType == type;
            var tItem = new MenuItem
            {
                Header = isCurrent ? $"✓ {type}" : type,
                FontWeight = isCurrent ? FontWeights.Bold : FontWeights.Normal
            };
            var targetType = type;
            tItem.Click += (_, _) =>
            {
                ev.ActivityType = targetType;
                _store.UpdateActionEvent(ev);
                SelectEvent(ev, true);
            };
            actItem.Items.Add(tItem);
        }
        menu.Items.Add(actItem);

        menu.Items.Add(new Separator());

        // Delete
        var delItem = new MenuItem { Header = "🗑 削除 (Delete)" };
        delItem.Click += (_, _) =>
        {
            // ev is selected first so it is the current selection when the handler, which takes no
            // argument, runs.
            SelectEvent(ev, true);
            OnDeleteEventClicked();
        };
        menu.Items.Add(delItem);

        return menu;
    }

    private FrameworkElement CreateEventChip(ActionEvent ev, double w, double h, bool isAllDay)
    {
        // Selection is compared by Id, so any instance with the same Id is drawn highlighted.
        var isSelected = _selectedEvent?.Id == ev.Id;
        var border = new Border
        {
            Width = w,
            Height = h,
            Background = Brush(GetActivityColor(ev.ActivityType, false)),
            BorderBrush = isSelected ? Brush("#233444") : Brush("#FFFFFF"),
            BorderThickness = new Thickness(isSelected ? 2 : 1),
            CornerRadius = new CornerRadius(3),
            Cursor = Cursors.Hand,
            ToolTip = $"{ev.Title} ({ev.ActivityType})\n右クリックでメニュー"
        };
        var tb = new TextBlock
        {
            Text = ev.Title,
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 4, 0)
        };
        border.Child = tb;

        border.ContextMenu = CreateEventContextMenu(ev);

        // Marking the event handled keeps the click from also reaching the elements underneath.
        border.MouseDown += (_, e) =>
        {
            SelectEvent(ev, true);
            e.Handled = true;
        };

        return border;
    }

    /// <summary>
    /// The block is a Grid holding the visible border plus two 9-pixel strips that overlap its top
    /// and bottom edges. slot is kept so a drag can record the lane slot it started from.
    /// </summary>
    private FrameworkElement CreateEventBlock(ActionEvent ev, double w, double h, DateTime date, int slot)
    {
        var isSelected = _selectedEvent?.Id == ev.Id;
        var activityType = ev.ActivityType;
        
        // The false flag gives the strong colour used for the border and time text. The true flag
        // gives the lighter background.
        var borderColor = GetActivityColor(activityType, false);
        var bgColor = GetActivityColor(activityType, true);

        var border = new Border
        {
            Width = w,
            Height = h,
            Background = Brush(bgColor),
            BorderBrush = isSelected ? Brush("#1A3A3C") : Brush(borderColor),
            BorderThickness = new Thickness(isSelected ? 2.5 : 1.5),
            CornerRadius = new CornerRadius(4),
            Cursor = Cursors.SizeAll,
            ToolTip = $"{ev.Title}\n{ev.StartTime:hh\\:mm} - {ev.EndTime:hh\\:mm}\n場所: {ev.Location}\nメモ: {ev.Memo}\n(Ctrl+ドラッグで複製 / 端をドラッグで時間変更 / 右クリックでメニュー)"
        };

        var sp = new StackPanel { Margin = new Thickness(4, 2, 4, 2) };

        // Time Header in block
        var headerPanel = new DockPanel();
        var icon = new TextBlock
        {
            Text = GetActivityIcon(activityType),
            FontSize = 10,
            Margin = new Thickness(0, 0, 4, 0)
        };
        var timeTb = new TextBlock
        {
            Text = $"{ev.StartTime:h\\:mm} - {ev.EndTime:h\\:mm}",
            FontSize = 9,
            FontWeight = FontWeights.Bold,
            Foreground = Brush(borderColor)
        };
        headerPanel.Children.Add(icon);
        headerPanel.Children.Add(timeTb);
        sp.Children.Add(headerPanel);

        // Title
        var titleTb = new TextBlock
        {
            Text = ev.Title,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            Foreground = Brush("#233444"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 1, 0, 0)
        };
        sp.Children.Add(titleTb);

        // The location line is added only when the block is taller than 42 px, so short blocks
        // show just the time and the title.
        if (!string.IsNullOrWhiteSpace(ev.Location) && h > 42)
        {
            var locTb = new TextBlock
            {
                Text = ev.Location,
                FontSize = 9,
                Foreground = Brush("#5A6760"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 1, 0, 0)
            };
            sp.Children.Add(locTb);
        }

        border.Child = sp;

        // Resize handles container
        var resizeThumbTop = new Border
        {
            Height = 9,
            Background = Brush("#05000000"),
            Cursor = Cursors.SizeNS,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = "ドラッグして開始時間を変更"
        };
        resizeThumbTop.MouseEnter += (_, _) => resizeThumbTop.Background = Brush("#504E8D91");
        resizeThumbTop.MouseLeave += (_, _) => resizeThumbTop.Background = Brush("#05000000");

        var resizeThumbBottom = new Border
        {
            Height = 9,
            Background = Brush("#05000000"),
            Cursor = Cursors.SizeNS,
            VerticalAlignment = VerticalAlignment.Bottom,
            ToolTip = "ドラッグして終了時間を変更"
        };
        resizeThumbBottom.MouseEnter += (_, _) => resizeThumbBottom.Background = Brush("#504E8D91");
        resizeThumbBottom.MouseLeave += (_, _) => resizeThumbBottom.Background = Brush("#05000000");

        // The container is focusable so that, once a click focuses it, its KeyDown handler can
        // receive Delete and Escape.
        var container = new Grid
        {
            Width = w,
            Height = h,
            Focusable = true
        };
        container.Children.Add(border);
        container.Children.Add(resizeThumbTop);
        container.Children.Add(resizeThumbBottom);

        container.ContextMenu = CreateEventContextMenu(ev);

        // Delete key removes the event; Escape cancels interactive resize/drag
        container.KeyDown += (sender, e) =>
        {
            if (e.Key == Key.Delete)
            {
                OnDeleteEventClicked();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && _dragContainer == container)
            {
                CancelDrag(container, ev);
                e.Handled = true;
            }
        };

        // Interactive resizable drag behavior
        container.MouseLeftButtonDown += (sender, e) =>
        {
            container.Focus();
            this.Focus();

            // false is passed so the grid is not redrawn under the pointer as the drag begins.
            SelectEvent(ev, false);
            _dragEvent = ev;
            _dragContainer = container;
            _dragStartCanvasPos = e.GetPosition(_gridCanvas);
            _dragStartElementLeft = Canvas.GetLeft(container);
            _dragStartElementTop = Canvas.GetTop(container);
            _dragStartElementHeight = container.Height;
            _originalStartDate = ev.StartDate;
            // An event without times uses 09:00–10:00 as its baseline, the same defaults that
            // PopulateDetail and Duplicate use.
            _originalStartTime = ev.StartTime ?? new TimeSpan(9, 0, 0);
            _originalEndTime = ev.EndTime ?? new TimeSpan(10, 0, 0);
            _originalLaneSlot = slot;
            _dragHasMoved = false;

            // Precisely detect mode based on exact click position
            var clickPoint = e.GetPosition(container);
            // The mode comes from where the click lands. On a 60 px block, Y=5 gives ResizeTop,
            // Y=55 gives ResizeBottom and Y=30 gives Move. On a block shorter than 18 px the top
            // test is checked first and wins.
            if (e.OriginalSource == resizeThumbTop || clickPoint.Y <= 9)
            {
                _dragMode = "ResizeTop";
            }
            else if (e.OriginalSource == resizeThumbBottom || clickPoint.Y >= container.Height - 9)
            {
                _dragMode = "ResizeBottom";
            }
            else
            {
                _dragMode = "Move";
            }

            // Holding Ctrl at mouse-down makes it a copy drag, and this applies only in Move mode.
            _isCopyDrag = (_dragMode == "Move") && ((Keyboard.Modifiers & ModifierKeys.Control) != 0);

            // Capturing the mouse keeps move and up events coming to this container after the
            // pointer leaves it.
            container.CaptureMouse();
            e.Handled = true;
        };

        container.MouseMove += (sender, e) =>
        {
            if (_dragContainer != container || _dragEvent == null)
                return;

            var pos = e.GetPosition(_gridCanvas);
            double dx = pos.X - _dragStartCanvasPos.X;
            double dy = pos.Y - _dragStartCanvasPos.Y;

            if (!_dragHasMoved)
            {
                // A 4 px dead zone on either axis lets a jittery click stay a click, with no
                // change to the geometry. A real move lifts the block to Z-index 100 so it draws
                // above its neighbours.
                if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4)
                {
                    _dragHasMoved = true;
                    if (_dragMode == "Move")
                    {
                        Panel.SetZIndex(container, 100);
                    }
                }
            }

            if (!_dragHasMoved)
                return;

            if (_dragMode == "ResizeTop")
            {
                double deltaH = dy;
                // A top resize keeps the bottom edge fixed, with a minimum height of 20. For
                // example, with top 100 and height 60, dy=+50 gives height 20 and top 140, so the
                // bottom stays at 160. With dy=-120 the height would be 180 at top -20, which the
                // clamp turns into height 160 at top 0.
                double newH = Math.Max(20, _dragStartElementHeight - deltaH);
                double newTop = _dragStartElementTop + (_dragStartElementHeight - newH);

                if (newTop < 0) // prevent sliding past 00:00
                {
                    newH += newTop; // subtract the negative top so it stays 0
                    newTop = 0;
                }

                container.Height = newH;
                border.Height = newH;
                Canvas.SetTop(container, newTop);
                e.Handled = true;
            }
            else if (_dragMode == "ResizeBottom")
            {
                double deltaH = dy;
                // A bottom resize keeps the top fixed, with a height between 20 and the canvas
                // height minus the starting top. For example, on a 1440 px canvas with top 1400,
                // the height can reach at most 40.
                double newH = Math.Max(20, _dragStartElementHeight + deltaH);

                // Clamp to canvas height (24 hours)
                double maxH = Math.Max(20, _gridCanvas.Height - _dragStartElementTop);
                if (newH > maxH)
                {
                    newH = maxH;
                }

                container.Height = newH;
                border.Height = newH;
                e.Handled = true;
            }
            else if (_dragMode == "Move")
            {
                // Ctrl is read again on every move, so pressing or releasing it mid-drag switches
                // between copy and move. The cursor and the opacity show which one is active.
                _isCopyDrag = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                container.Cursor = _isCopyDrag ? Cursors.Hand : Cursors.SizeAll;
                border.Opacity = _isCopyDrag ? 0.85 : 0.95;

                // The vertical position is clamped so the whole block stays inside the canvas,
                // while the horizontal offset follows the pointer freely.
                double maxTop = Math.Max(0, _gridCanvas.Height - container.Height);
                double newTop = Math.Clamp(_dragStartElementTop + dy, 0, maxTop);
                Canvas.SetLeft(container, _dragStartElementLeft + dx);
                Canvas.SetTop(container, newTop);
                e.Handled = true;
            }
        };

        container.MouseLeftButtonUp += (sender, e) =>
        {
            // Committing the new position or the copy is left to EndDrag, using the geometry set
            // during the moves.
            EndDrag(container, ev);
            e.Handled = true;
        };

        container.LostMouseCapture += (sender, e) =>
        {
            // If GotFocus etc stole the capture before MouseUp was evaluated, cancel safely (unless we are explicitly committing)
            if (!_isEndingDrag)
            {
                CancelDrag(container, ev);
            }
        };

        return container;
    }

    /// <summary>
    /// Sets the selection, shows the detail panel, fills its editors and takes focus for the
    /// keyboard shortcuts. Passing true also redraws the grid so the selection borders update.
    /// </summary>
    private void SelectEvent(ActionEvent ev, bool refreshVisuals = true)
    {
        _selectedEvent = ev;
        _detailPanel.Visibility = Visibility.Visible;
        PopulateDetail(ev);
        this.Focus();
        if (refreshVisuals)
        {
            RefreshGrid();
        }
    }

    private void PopulateDetail(ActionEvent ev)
    {
        _editTitle.Text = ev.Title;
        _editActivity.SelectedItem = ev.ActivityType;
        _editStartDate.SelectedDate = ev.StartDate;
        _editEndDate.SelectedDate = ev.EndDate;
        // Times are formatted as HH:mm so they can match an item in the time list. An untimed
        // event shows 09:00–10:00 with the fixed-time box unchecked.
        _editStartTime.SelectedItem = ev.StartTime.HasValue ? $"{ev.StartTime.Value.Hours:D2}:{ev.StartTime.Value.Minutes:D2}" : "09:00";
        _editEndTime.SelectedItem = ev.EndTime.HasValue ? $"{ev.EndTime.Value.Hours:D2}:{ev.EndTime.Value.Minutes:D2}" : "10:00";
        _editTimeFixedCheck.IsChecked = ev.StartTime.HasValue;
        _editLocation.Text = ev.Location;
        _editMemo.Text = ev.Memo;
        _memoCountText.Text = $"{ev.Memo.Length} / 500";

        // The panel edits this working list, which is separate from ev.ParticipantIds.
        _selectedParticipantIds.Clear();
        _selectedParticipantIds.AddRange(ev.ParticipantIds);
        RefreshParticipantsChips();
    }

    private void RefreshParticipantsChips()
    {
        _participantsPanel.Children.Clear();
        foreach (var memberId in _selectedParticipantIds.ToList())
        {
            // An Id with no matching member is skipped, so it gets no chip.
            var member = W.Members.FirstOrDefault(x => x.Id == memberId);
            if (member == null) continue;

            var chip = new Border
            {
                Background = Brush("#EDE8DC"),
                BorderBrush = Brush("#DDD8CB"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(6, 2, 4, 2),
                Margin = new Thickness(2)
            };
            var innerSp = new StackPanel { Orientation = Orientation.Horizontal };
            innerSp.Children.Add(new TextBlock { Text = member.Name, FontSize = 10, VerticalAlignment = VerticalAlignment.Center });
            var delBtn = new Button
            {
                Content = "✕",
                FontSize = 8,
                Width = 14,
                Height = 14,
                Margin = new Thickness(4, 0, 0, 0),
                Padding = new Thickness(0)
            };
            delBtn.Click += (_, _) =>
            {
                // Removing an Id rebuilds the whole panel from the working list.
                _selectedParticipantIds.Remove(memberId);
                RefreshParticipantsChips();
            };
            innerSp.Children.Add(delBtn);
            chip.Child = innerSp;
            _participantsPanel.Children.Add(chip);
        }

        var addBtn = new Button { Content = "+ 追加", FontSize = 10, Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(2) };
        addBtn.Click += (_, _) =>
        {
            var cm = new ContextMenu();
            // The add menu offers non-archived members not yet chosen, followed by an entry for
            // registering new members.
            foreach (var m in W.Members.Where(m => !m.IsArchived && !_selectedParticipantIds.Contains(m.Id)))
            {
                var item = new MenuItem { Header = m.Name };
                item.Click += (_, _) =>
                {
                    _selectedParticipantIds.Add(m.Id);
                    RefreshParticipantsChips();
                };
                cm.Items.Add(item);
            }
            var addOtherItem = new MenuItem { Header = "新しい担当者を登録..." };
            addOtherItem.Click += (_, _) =>
            {
                // The Ids returned by MemberInput.Show are appended, and any already in the list
                // are skipped so there are no duplicates.
                var newIds = MemberInput.Show(_mainWindow, _store);
                foreach (var newId in newIds)
                {
                    if (!_selectedParticipantIds.Contains(newId))
                        _selectedParticipantIds.Add(newId);
                }
                RefreshParticipantsChips();
            };
            cm.Items.Add(addOtherItem);
            if (cm.Items.Count > 0)
            {
                cm.PlacementTarget = addBtn;
                cm.IsOpen = true;
            }
        };
        _participantsPanel.Children.Add(addBtn);
    }
}
