/*
 * Holds the state behind the window's output, report-preview and snapshot-comparison pages. Each
 * holder keeps references to the owning window and to the controls that the page-building code
 * assigned to it, and exposes the handlers and predicates those controls call. Changes to the
 * workspace go through Owner._store.Execute with a label, followed by Owner.Refresh and a rebuild
 * of the comparison page. The report preview sets its overrides on objects returned by
 * WorkspaceFile.Clone rather than on Owner.W and Owner.V. The comparison view is recomputed in
 * full whenever a choice, the mode or the content size changes.
 */
using Brarivo.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    private sealed partial class OutputPageState
    {
        /// <summary>
        /// Every field starts as null! and must be assigned by the page-building code before any
        /// method below runs; render and refresh are callbacks supplied by that code.
        /// </summary>
        public MainWindow owner = null!;
        public HashSet<string> editedPolicies = null!;
        public TextBlock status = null!, previewInfo = null!;
        public Action render = null!, refresh = null!;
        /// <summary>
        /// The index is stored on the owner rather than here, and render is expected to read it
        /// from there.
        /// </summary>
        internal void ShowSlide(int index) { owner._outputSlideIndex = index; render(); }
        internal void RefreshStatus() => refresh();
        /// <summary>
        /// The refresh button only reruns the status callback.
        /// </summary>
        internal void RefreshPreview_Click(object sender, RoutedEventArgs e) => RefreshStatus();
    }

    private sealed class PolicyKeyScope
    {
        public string Key = "";
        public OutputPageState Page = null!;

        /// <summary>
        /// The trailing slash anchors the match at the end of the id, so a key counts only when its
        /// first segment is exactly this template's id.
        /// </summary>
        internal bool Matches(ViewTemplate v) => Key.StartsWith(v.Id.ToString() + "/");
    }

    private sealed class PolicyEditorScope
    {
        public PaginationEditor LocalEditor = null!;
        public PolicyKeyScope Scope = null!;

        internal void Apply()
        {
            // The key is marked as edited before the read, so it stays in editedPolicies even when
            // Read throws.
            Scope.Page.editedPolicies.Add(Scope.Key);
            try
            {
                // If Read throws, BlockPolicies keeps its previous value for this key and the
                // message is shown in both text blocks instead of propagating.
                Scope.Page.owner._outputOptions.BlockPolicies[Scope.Key] = LocalEditor.Read();
                Scope.Page.RefreshStatus();
            }
            catch (Exception ex)
            {
                Scope.Page.status.Text = ex.Message;
                Scope.Page.previewInfo.Text = ex.Message;
            }
        }
    }

    private sealed class PageIndexScope
    {
        public int Index;
        public OutputPageState Page = null!;

        /// <summary>
        /// Each page button gets its own scope, so the click selects the index captured when the
        /// button was made.
        /// </summary>
        internal void Select_Click(object sender, RoutedEventArgs e) => Page.ShowSlide(Index);
    }

    private sealed class TemplateIdMatch
    {
        public Guid Id;

        internal bool Matches(ViewTemplate v) => v.Id == Id;
    }

    private sealed class ReportPreview
    {
        /// <summary>
        /// Pages and Index describe what is on screen: Reload replaces Pages and resets Index, and
        /// Render draws Pages[Index].
        /// </summary>
        public MainWindow Owner = null!;
        public TextBox Title = null!;
        public PaginationEditor Pagination = null!;
        public List<ReportSlide> Pages = new();
        public int Index;
        public Viewbox Preview = null!;
        public StackPanel PageBar = null!;
        public TextBlock Status = null!;

        internal List<ReportSlide> Build()
        {
            // Unfinished edits that cannot be committed stop the build; Reload turns this
            // exception into the on-screen message.
            if (!Owner.CommitPending()) throw new InvalidDataException("編集中の内容を確認してください。");
            var workspace = WorkspaceFile.Clone(Owner.W);
            var view = WorkspaceFile.Clone(Owner.V);
            // These nulls and flags are set on the cloned view and items so that no style preset,
            // snapshot or report template is applied to the preview.
            view.StylePresetId = null;
            view.ShowSnapshot = false;
            view.ReportTemplateId = null;
            foreach (var i in workspace.ScheduleItems) i.StylePresetId = null;
            // The trimmed title is written back to the owner's output options as well as used for
            // this build.
            Owner._outputOptions.Title = Title.Text.Trim();
            // Only the schedule section is requested; summary and milestones are turned off.
            var options = new ReportOptions { Title = Owner._outputOptions.Title, Date = DateTime.Today, Summary = false, Schedule = true, Milestones = false };
            // Read is called once for the view and again for the template; if it throws, the build
            // fails like any other error.
            view.PaginationPolicy = Pagination.Read();
            return ReportEngine.Build(workspace, view, new ReportTemplate { Name = "Planvy標準", SlideSize = "A4横", PaginationPolicy = Pagination.Read() }, options);
        }

        internal void Render()
        {
            if (Pages.Count == 0) return;
            // Clamping keeps Index valid after a rebuild shrinks the page list, e.g. Index 5 with
            // 3 pages becomes 2.
            Index = Math.Clamp(Index, 0, Pages.Count - 1);
            Preview.Child = new ReportCanvas(Pages[Index]);
            PageBar.Children.Clear();
            // The navigation buttons are recreated on every render, and their closures move Index
            // and render again; disabling them at the ends keeps Index within range.
            var previous = ActionButton("‹ 前", () => { Index--; Render(); }, false);
            previous.IsEnabled = Index > 0;
            PageBar.Children.Add(previous);
            PageBar.Children.Add(new TextBlock { Text = $"{Index + 1} / {Pages.Count}", Margin = new Thickness(14, 8, 14, 0) });
            var next = ActionButton("次 ›", () => { Index++; Render(); }, false);
            next.IsEnabled = Index + 1 < Pages.Count;
            PageBar.Children.Add(next);
        }

        internal void Reload()
        {
            try
            {
                Pages = Build();
                Index = 0;
                Render();
                // A page with no Layout or no warning contributes null, which Distinct keeps once
                // and string.Join writes as an empty entry.
                Status.Text = string.Join("\n", Pages.Select(p => p.Layout?.Warning).Distinct());
            }
            catch (Exception ex)
            {
                // On failure Pages still holds the previous result, but the preview shows the
                // error and the page bar is emptied.
                Preview.Child = Note(ex.Message);
                PageBar.Children.Clear();
                Status.Text = ex.Message;
            }
        }

        internal void ExportPdf() => Owner.Run(() =>
        {
            // Exports call Build again instead of reusing Pages, so they reflect the current
            // editor values; the status changes only when ExportRaster returns true.
            var pages = Build();
            if (Owner.ExportRaster("pdf", pages)) Status.Text = "PDFを保存しました。";
        });

        internal void ExportPng() => Owner.Run(() =>
        {
            var pages = Build();
            if (Owner.ExportRaster("png", pages)) Status.Text = "PNGを保存しました。";
        });

        /// <summary>
        /// Every keystroke in the title triggers a full rebuild.
        /// </summary>
        internal void Title_TextChanged(object sender, TextChangedEventArgs e) => Reload();
    }

    private sealed class RowScope
    {
        public MainWindow Owner = null!;
        public GridRow Row = null!;
        public Guid Excluded;
        public Guid Id;

        internal async Task SettleLayoutAsync()
        {
            // UpdateLayout is queued at ApplicationIdle so it runs after higher-priority
            // dispatcher work, and a further 100 ms delay follows.
            await Owner.Dispatcher.InvokeAsync(Owner.UpdateLayout, DispatcherPriority.ApplicationIdle);
            await Task.Delay(100);
        }

        internal bool IsWorkspaceName(TextBox t) => t.Text == Owner.W.Name;
        internal bool IsSelected(GridRow r) => r.Id == Owner._selected;
        /// <summary>
        /// Rows without an Id match no item.
        /// </summary>
        internal bool IsRowItem(ScheduleItem i) => Row.Id.HasValue && i.Id == Row.Id.Value;
        internal bool IsExcluded(Member m) => m.Id == Excluded;
        internal bool IsTarget(ScheduleItem i) => i.Id == Id;
    }

    private sealed partial class ComparisonState
    {
        /// <summary>
        /// As in the other holders, these references must be assigned before any handler fires.
        /// </summary>
        public MainWindow Owner = null!;
        public TextBox Name = null!;
        public TextBox Author = null!;
        public TextBox Memo = null!;
        public ListBox Snapshots = null!;
        public TextBlock Info = null!;
        public ComboBox OldChoice = null!;
        public ComboBox NewChoice = null!;
        public TextBlock Title = null!;
        public ComboBox Mode = null!;
        public ContentControl Result = null!;
        public DockPanel Content = null!;

        /// <summary>
        /// Each text box mirrors its text into a field on the owner.
        /// </summary>
        internal void Name_TextChanged(object sender, TextChangedEventArgs e) => Owner._snapshotName = Name.Text;
        internal void Author_TextChanged(object sender, TextChangedEventArgs e) => Owner._snapshotAuthor = Author.Text;
        internal void Memo_TextChanged(object sender, TextChangedEventArgs e) => Owner._snapshotMemo = Memo.Text;

        internal void SaveSnapshot() => Owner.Run(() =>
        {
            // If pending edits cannot be committed, nothing is saved and no message is set here.
            if (!Owner.CommitPending()) return;
            var snapshot = ComparisonEngine.Capture(Owner.W, Name.Text, Author.Text, Memo.Text);
            Owner._store.Execute("Snapshot保存", w => w.Snapshots.Add(snapshot));
            // The new snapshot becomes the comparison's old side.
            Owner._comparisonOld = snapshot.Id;
            Owner.Refresh("Snapshotを保存しました", null);
            Owner.ShowComparisonPage();
        });

        internal bool IsComparisonOld(Snapshot s) => s.Id == Owner._comparisonOld;

        internal void ShowSnapshotInfo()
        {
            Info.Text = Snapshots.SelectedItem is Snapshot snapshot
                ? $"{snapshot.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm} / {snapshot.CreatedBy}\n{snapshot.Memo}"
                : "Snapshotがありません。";
        }

        internal void Snapshots_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowSnapshotInfo();

        internal bool IsBaseline(Snapshot s) => s.Id == Owner.W.BaselineSnapshotId;

        internal void SetBaseline() => Owner.Run(() =>
        {
            // With no snapshot selected nothing happens.
            if (Snapshots.SelectedItem is not Snapshot s) return;
            Owner._store.Execute("Baseline指定", w => w.BaselineSnapshotId = s.Id);
            Owner._comparisonOld = s.Id;
            Owner.Refresh("Baselineを指定しました", null);
            Owner.ShowComparisonPage();
        });

        internal void ClearBaseline() => Owner.Run(() =>
        {
            Owner._store.Execute("Baseline解除", w => w.BaselineSnapshotId = null);
            Owner.Refresh("Baselineを解除しました", null);
            Owner.ShowComparisonPage();
        });

        internal void DeleteSnapshot() => Owner.Run(() =>
        {
            if (Snapshots.SelectedItem is not Snapshot s || !Owner.Confirm("Snapshot「" + s.Name + "」を削除しますか？Baselineに指定されている場合は解除されます。")) return;
            Owner._store.Execute("Snapshot削除", w =>
            {
                // Removing the snapshot and clearing a matching baseline happen inside one
                // labelled operation.
                w.Snapshots.RemoveAll(x => x.Id == s.Id);
                if (w.BaselineSnapshotId == s.Id) w.BaselineSnapshotId = null;
            });
            // Comparison selections that pointed at the deleted snapshot are cleared.
            if (Owner._comparisonOld == s.Id) Owner._comparisonOld = null;
            if (Owner._comparisonNew == s.Id) Owner._comparisonNew = null;
            Owner.Refresh("Snapshotを削除しました", null);
            Owner.ShowComparisonPage();
        });

        internal Choice<Guid> ToChoice(Snapshot s) =>
            new(s.Id, s.Name + (s.Id == Owner.W.BaselineSnapshotId ? " / Baseline" : ""));

        internal void Compare()
        {
            // Both combo boxes must hold a Guid value; otherwise the comparison is left unchanged.
            if (OldChoice.SelectedValue is not Guid oldId || NewChoice.SelectedValue is not Guid newId) return;
            Owner._comparisonOld = oldId;
            Owner._comparisonNew = newId;
            // Both sides are rebuilt with the current view and today's date, so only the workspace
            // state differs between them.
            var old = ComparisonEngine.At(Owner.W, oldId);
            var current = ComparisonEngine.At(Owner.W, newId);
            var changes = ComparisonEngine.Diff(old, current);
            var oldRows = ViewEngine.Build(old, Owner.V, DateTime.Today);
            var currentRows = ViewEngine.Build(current, Owner.V, DateTime.Today);
            // These are the ids of items that appear as rows in either version under the current
            // view.
            var visible = oldRows.Concat(currentRows).Where(r => r.Item != null).Select(r => r.Item!.Id).ToHashSet();
            // A change is kept if its item is visible in either version, or if it belongs to a
            // project present in either version while the view has no target projects or targets
            // that id.
            var diffs = changes.Where(d => visible.Contains(d.ItemId)
                || (old.Projects.Concat(current.Projects).Any(p => p.Id == d.ItemId)
                    && (Owner.V.TargetProjects.Count == 0 || Owner.V.TargetProjects.Contains(d.ItemId)))).ToList();
            // The count is of distinct item ids, so several changes to one task count once.
            Title.Text = $"{((Choice<Guid>)OldChoice.SelectedItem).Name} → {((Choice<Guid>)NewChoice.SelectedItem).Name} / {diffs.Select(d => d.ItemId).Distinct().Count()}件変更";

            // The mode is chosen by the selected item's ToString text, so the labels checked here
            // must match the combo box items exactly.
            if (Mode.SelectedItem?.ToString() == "差分一覧")
            {
                var grid = new DataGrid { ItemsSource = diffs, AutoGenerateColumns = false, IsReadOnly = true, CanUserAddRows = false, RowHeight = 42 };
                foreach (var (header, path, width) in new[] { ("タスク", "Task", 180d), ("変更内容", "Change", 110d), ("旧", "Old", 185d), ("新", "New", 185d), ("差分", "Delta", 65d), ("理由", "Reason", 190d) })
                    grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Binding(path), Width = width });
                Result.Content = diffs.Count != 0 ? grid : Note("選択した2つの計画に変更はありません。");
                return;
            }

            if (Mode.SelectedItem?.ToString() == "重ね表示")
            {
                // The overlay uses every current row plus the old rows whose item no longer
                // appears in the current rows; old rows without an item are dropped.
                var rows = currentRows.Concat(oldRows.Where(r => r.Item != null && currentRows.All(c => c.Item?.Id != r.Item!.Id))).ToList();
                var surface = new GanttSurface { Reference = old };
                // The width never falls below 1050: an ActualWidth of 1400 gives 1370, while 800
                // gives 770 and so 1050, and 0 counts as unmeasured and gives 1050.
                surface.SetData(current, rows, Math.Max(1050, Content.ActualWidth > 50 ? Content.ActualWidth - 30 : 1050));
                var panel = new DockPanel();
                var legend = Note("通常色: 比較先 / 下の灰色バー: 比較元 / 比較先にない行は削除された項目");
                DockPanel.SetDock(legend, Dock.Top);
                panel.Children.Add(legend);
                panel.Children.Add(Owner.ComparisonTimeline(surface));
                Result.Content = panel;
                return;
            }

            // For side by side, the keys are the union of both row sets in order of first
            // appearance, old rows first.
            var keys = oldRows.Concat(currentRows).Select(r => r.Key).Distinct().ToList();
            var sideBySide = new Grid();
            sideBySide.RowDefinitions.Add(new RowDefinition());
            sideBySide.RowDefinitions.Add(new RowDefinition());
            foreach (var (workspace, rows, row, label) in new[] { (old, Align(oldRows, currentRows, keys), 0, "比較元"), (current, Align(currentRows, oldRows, keys), 1, "比較先") })
            {
                var surface = new GanttSurface();
                surface.SetData(workspace, rows, Math.Max(1050, Content.ActualWidth > 50 ? Content.ActualWidth - 30 : 1050));
                var panel = new DockPanel();
                var heading = Heading(label, 16);
                DockPanel.SetDock(heading, Dock.Top);
                panel.Children.Add(heading);
                panel.Children.Add(Owner.ComparisonTimeline(surface));
                Grid.SetRow(panel, row);
                sideBySide.Children.Add(panel);
            }
            Result.Content = sideBySide;
        }

        /// <summary>
        /// Both grids are aligned on the same key list, so row n on either side refers to the same
        /// key.
        /// </summary>
        internal List<ScheduleRow> Align(List<ScheduleRow> source, List<ScheduleRow> other, List<string> keys) =>
            keys.Select(key => Owner.ComparisonRow(key, source, other)).ToList();

        /// <summary>
        /// Each of these events reruns the whole comparison, including resizes of the content
        /// panel.
        /// </summary>
        internal void OldChoice_SelectionChanged(object sender, SelectionChangedEventArgs e) => Owner.Run(Compare);
        internal void NewChoice_SelectionChanged(object sender, SelectionChangedEventArgs e) => Owner.Run(Compare);
        internal void Mode_SelectionChanged(object sender, SelectionChangedEventArgs e) => Owner.Run(Compare);
        internal void Content_SizeChanged(object sender, SizeChangedEventArgs e) => Owner.Run(Compare);
    }

    private sealed partial class CompareScope
    {
        /// <summary>
        /// These fields hold the values shared by the comparison steps, and they must be set before
        /// use.
        /// </summary>
        public HashSet<Guid> visible = null!;
        public Workspace old = null!;
        public Workspace current = null!;
        public List<ScheduleRow> currentRows = null!;
        public ComparisonState state = null!;
    }
}
