/*
 * Holds the main window's event handlers and helpers: timer ticks for the timeline date, autosave,
 * delayed rename and debounced search, plus Gantt wheel scrolling and rescheduling, and the
 * startup sequence on load. Most handlers call CommitPending first and stop when it returns false,
 * so pending edits are committed before selection, data or filters change. Changes then go through
 * Refresh, Select or UpdateStatus. Static tables pair enum values with display labels. Small
 * helpers capture the window to PNG, walk the visual tree and wait for layout to settle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    private void CaptureWindow(string path)
    {
        // UpdateLayout runs first so ActualWidth and ActualHeight reflect the current layout.
        // Sizes are rounded up, so a width of 800.4 gives 801 pixels, and 96 DPI maps one layout
        // unit to one pixel.
        UpdateLayout();
        var root = (FrameworkElement)Content;
        var bitmap = new RenderTargetBitmap(
            (int)Math.Ceiling(root.ActualWidth),
            (int)Math.Ceiling(root.ActualHeight),
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
    /// <summary>
    /// Walks the tree depth-first in pre-order and yields matches at every depth, including matches
    /// nested inside other matches; the parent itself is never yielded.
    /// </summary>
    private static IEnumerable<T> VisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var count=VisualTreeHelper.GetChildrenCount(parent);
        for(int i=0;i<count;i++)
        {
            var child=VisualTreeHelper.GetChild(parent,i);
            if(child is T match)yield return match;
            foreach(var nested in VisualChildren<T>(child))yield return nested;
        }
    }
    private async Task SettleLayoutAsync(int ms=300)
    {
        // Waiting for an ApplicationIdle dispatcher pass lets queued layout and render work run
        // before the fixed delay starts.
        await Dispatcher.InvokeAsync(UpdateLayout,DispatcherPriority.ApplicationIdle);
        await Task.Delay(ms);
    }

    /// <summary>
    /// Matched to ColumnKeys by index, with nine entries each, so Name defaults to 190 and Tags to
    /// 100.
    /// </summary>
    private static readonly double[] DefaultWidths = [190,105,58,56,82,82,55,40,100];
    private static readonly string[] ColumnKeys = ["Name","Project","Assignee","Category","Start","End","Progress","Important","Tags"];
    private static readonly Choice<ItemType>[] Types =
    [
        new(ItemType.Task,"タスク"),new(ItemType.Group,"グループ"),
        new(ItemType.Milestone,"マイルストーン"),
        new(ItemType.Event,"イベント"),new(ItemType.PeriodEvent,"期間イベント"),new(ItemType.Phase,"フェーズ"),new(ItemType.ManufacturingStart,"製造開始"),
        new(ItemType.Custom,"カスタム")
    ];
    private static readonly Choice<ItemStatus>[] Statuses =
    [
        new(ItemStatus.NotStarted,"未着手"),new(ItemStatus.InProgress,"進行中"),
        new(ItemStatus.Complete,"完了"),new(ItemStatus.OnHold,"保留")
    ];
    private static readonly Choice<GroupAxis>[] Axes = [new(GroupAxis.Project,"プロジェクト"),
        new(GroupAxis.Member,"担当者"),new(GroupAxis.Category,"分類"),new(GroupAxis.IssueCategory,"課題カテゴリ"),
        new(GroupAxis.Department,"部署"),new(GroupAxis.Team,"チーム"),new(GroupAxis.None,"グループなし")];
    private static readonly Choice<TimeScale>[] Scales = [new(TimeScale.Day,"日"),
        new(TimeScale.Week,"週"),new(TimeScale.Month,"月"),new(TimeScale.Mixed,"日＋週＋月"),
        new(TimeScale.Year,"年")];
    private static readonly Choice<UiDensity>[] Densities =
    [
        new(UiDensity.Comfortable,"Comfortable"),
        new(UiDensity.Compact,"Compact"),
        new(UiDensity.Dense,"Dense")
    ];

    private void TimelineClockTick(object? sender, EventArgs e)
    {
        // Does nothing until the date changes. If CommitPending fails, _timelineDate keeps its old
        // value, so a later tick tries again.
        if (_timelineDate == DateTime.Today) return;
        if (!CommitPending()) return;
        _timelineDate = DateTime.Today;
        Refresh("日付の進行に合わせて時間軸を更新しました");
    }

    private void StopTimelineClock(object? sender, EventArgs e) => _timelineClock.Stop();

    private void GanttMouseWheel(object sender,MouseWheelEventArgs e)
    {
        if(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)||Keyboard.IsKeyDown(Key.LeftShift)||Keyboard.IsKeyDown(Key.RightShift))
        {
            // Each notch scrolls a fixed 120 units whatever the delta size; wheel up (positive
            // delta) scrolls left. Without Shift the event stays unhandled, so normal vertical
            // scrolling proceeds.
            int delta=e.Delta>0?-120:120;
            GanttScroll.ScrollToHorizontalOffset(Math.Max(0,GanttScroll.HorizontalOffset+delta));
            e.Handled=true;
        }
    }
    private void GanttItemSelected(Guid id){if(CommitPending()) Select(id);}
    private void GanttItemRescheduled(Guid id,DateTime start,DateTime end)
    {
        Run(()=>
        {
            if(!CommitPending())return;
            // Edits a clone rather than the item held in W, and the store applies the change.
            // Single throws unless exactly one item has this id.
            var item=WorkspaceFile.Clone(W.ScheduleItems.Single(i=>i.Id==id));
            item.StartDate=start;
            item.EndDate=end;
            _store.UpdateItem(item);
            Refresh("ガントの日程を更新しました",id);
        });
    }
    private void AutosaveTick(object? sender,EventArgs e)=>AutoSave();
    private void RenameTimerTick(object? sender,EventArgs e)
    {
        // Stopping first makes the timer fire once per start. Editing begins only if the pressed
        // node is still selected, the tree still has focus, and the node is not already editing.
        _renameTimer.Stop();
        if(_pressedNode?.IsSelected==true&&StructureTree.IsKeyboardFocusWithin&&!_pressedNode.IsEditing&&CommitPending())
        {
            _pressedNode.EditName=_pressedNode.Name;
            _pressedNode.IsEditing=true;
        }
    }
    private void SearchTimerTick(object? sender,EventArgs e)
    {
        _searchTimer.Stop();
        // Search debounce; it skips while a refresh is in progress.
        if(_refreshing||!CommitPending())return;
        V.Filters.Search=SearchBox.Text;RefreshRows();UpdateStatus("検索結果を更新しました");
    }

    private async void WindowLoaded(object? sender,RoutedEventArgs e)
    {
        var automationState = GetArg("--automation-state");
        // In automation mode the window waits for idle, runs the automation and returns, skipping
        // session restore, autosave and the startup notice.
        if (automationState is not null)
        {
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            await RunAutomationAsync(automationState);
            return;
        }
        if (!_testMode) RestoreSession();
        // Outside test mode, a Comfortable setting is replaced by the saved density; otherwise the
        // workspace setting is used as is.
        var density=!_testMode && W.Settings.UiDensity==UiDensity.Comfortable
            ? UiDensityService.LoadSavedDensity()
            : W.Settings.UiDensity;
        ApplyUiDensity(density,false);
        Refresh("ワークスペースを開きました");
        StartAutosave();
        if(_args.Contains("--verify-reopen")){RunWorkspaceReopenVerification();return;}
        if (!_testMode) ShowTrialStartupNotice(null);
        // In test mode, only one verification runs; the flags are checked in order (free, trial,
        // expired), with full UI verification as the fallback.
        if(_testMode){await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);if(_args.Contains("--verify-free-ui"))RunFreeUiVerification();else if(_args.Contains("--verify-trial-ui"))RunTrialUiVerification();else if(_args.Contains("--verify-expired-ui"))RunExpiredUiVerification();else await RunUiVerification();}
    }
}
