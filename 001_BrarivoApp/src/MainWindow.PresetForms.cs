/*
 * Handles renaming the item shown in the detail pane, adding a draft schedule item next to the
 * current tree selection, and deleting style or report presets, plus two form classes that edit
 * one style preset or one report template. Each form turns its controls into a preset built from a
 * clone of its draft, validates it, and writes it into the workspace through _store.Execute. It
 * then keeps a serialized baseline so unsaved changes can be detected by comparison. Preview
 * refreshes run on every control change and swallow errors, so a half-typed value leaves the
 * previous preview in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    private void ChangeName_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while the detail fields are being filled in, so no rename runs against a
        // half-loaded item.
        if (_detailLoading)
            return;
        if (ShownNode is not TreeNode node)
        {
            ShowStatus("名前を変更する項目が見つかりません。一覧から選び直してください。");
            System.Windows.MessageBox.Show(this, "名前を変更する項目が見つかりません。一覧から選択してください。",
                "Brarivo", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var name = EditName.Text.Trim();
        // Names that are empty or longer than 25 characters after trimming are dropped without any
        // message.
        if (name.Length == 0 || name.Length > 25)
            return;
        // Run returns false when the edit fails, and in that case nothing is refreshed. Single
        // expects exactly one project or item with the node's id.
        if (!Run(() => _store.Execute("名前変更", w =>
        {
            // Only schedule items get an UpdatedAt stamp; a renamed project keeps just its new
            // name.
            if (node.IsProject)
            {
                w.Projects.Single(p => p.Id == node.Id).Name = name;
                return;
            }
            var item = w.ScheduleItems.Single(i => i.Id == node.Id);
            item.Name = name;
            item.UpdatedAt = DateTime.UtcNow;
        })))
            return;
        // Project nodes pass null, so only a renamed item is reselected after the refresh.
        Refresh("名前を変更しました", node.IsProject ? null : node.Id);
        ShowResult("表示名を反映しました。", true);
    }

    /// <summary>
    /// Adds an item of the given type and makes it visible and selected for editing. The project is
    /// taken from the tree node, then from the selected item, then from the first project. If there
    /// is none, the add-project handler runs and the lookup is retried once.
    /// </summary>
    private void AddDraft(ItemType type)
    {
        // Pending edits are committed first; if that fails, nothing is added.
        if (!CommitPending())
            return;
        var node = StructureTree.SelectedItem as TreeNode;
        var project = node?.ProjectId
            ?? (_selected is { } selected
                ? W.ScheduleItems.FirstOrDefault(i => i.Id == selected)?.ProjectId
                : null)
            ?? W.Projects.FirstOrDefault()?.Id;
        if (project is null)
        {
            AddProjectClick(this, new RoutedEventArgs());
            project = W.Projects.FirstOrDefault()?.Id;
            if (project is null)
                return;
        }
        // A group node becomes the parent. A project node or no selection gives a top-level item
        // (null != false is true). Any other item node gives a sibling that shares its ParentId.
        var parent = node is { IsGroup: true }
            ? node.Id
            : node?.IsProject != false
                ? null
                : W.ScheduleItems.First(i => i.Id == node!.Id).ParentId;
        var item = _store.Add(project.Value, parent, type);
        // 追加した項目が見えないと直後の操作が行き違う。絞り込みを解除して選択する。
        if (V.TargetProjects.Count > 0 && !V.TargetProjects.Contains(project.Value))
            V.TargetProjects = [project.Value];
        V.Filters = ClearedFilters(V.Filters);
        V.TargetMembers.Clear();
        // The display range only widens. For example, an item starting before DisplayStart pulls
        // DisplayStart back to its start date.
        V.DisplayStart = item.StartDate < V.DisplayStart ? item.StartDate : V.DisplayStart;
        V.DisplayEnd = item.EndDate > V.DisplayEnd ? item.EndDate : V.DisplayEnd;
        // The expanded ids are stored in settings so the project and parent stay open after
        // Refresh rebuilds the tree. IsExpanded is also set on the current rows.
        W.Settings.ExpandedTreeIds.Add(project.Value);
        if (parent is { } expandedParent)
            W.Settings.ExpandedTreeIds.Add(expandedParent);
        foreach (var row in AllNodes().Where(n => n.Id == project.Value
            || parent is { } p && n.Id == p))
            row.IsExpanded = true;
        Refresh("追加しました。名前と日程を編集してください", item.Id);
        Select(item.Id);
        // Focus moves to the name box with its text selected, so typing replaces the placeholder
        // name.
        EditName.Focus();
        EditName.SelectAll();
    }

    /// <summary>
    /// The report flag tells whether the list holds ReportTemplate or StylePreset entries, and the
    /// casts below depend on it matching. Every reference to the deleted id is set to null, which
    /// the prompt describes as returning to the default.
    /// </summary>
    private void DeletePreset(ListBox list, bool report, Border editor, Action<Guid?> reload)
    {
        if (list.SelectedItem is null)
            return;
        var id = report
            ? ((ReportTemplate)list.SelectedItem).Id
            : ((StylePreset)list.SelectedItem).Id;
        if (!Confirm("選択したプリセットを削除しますか？使用中の指定は既定へ戻ります。"))
            return;
        _store.Execute("プリセット削除", w =>
        {
            if (report)
            {
                w.ReportTemplates.RemoveAll(r => r.Id == id);
                // The active view is checked alongside the saved view templates, so the current
                // view does not keep a dangling id.
                foreach (var view in w.ViewTemplates.Append(w.Settings.ActiveView))
                    if (view.ReportTemplateId == id)
                        view.ReportTemplateId = null;
            }
            else
            {
                w.StylePresets.RemoveAll(s => s.Id == id);
                // Style presets can also be referenced by individual schedule items, so those are
                // cleared as well.
                foreach (var item in w.ScheduleItems)
                    if (item.StylePresetId == id)
                        item.StylePresetId = null;
                foreach (var view in w.ViewTemplates.Append(w.Settings.ActiveView))
                    if (view.StylePresetId == id)
                        view.StylePresetId = null;
            }
        });
        // The key format, kind prefix plus id, has to match the one used for the cached editors
        // and page drafts.
        var key = (report ? "レポート/" : "スタイル/") + id;
        _presetEditors.Remove(key);
        _pageDrafts.Remove(key);
        editor.Child = null;
        Refresh(null, null);
        // reload(null) rebuilds the list with no preset selected, since the deleted one is gone.
        reload(null);
    }

    /// <summary>
    /// Holds the controls of one style preset editor. The fields are assigned from outside before
    /// any method runs.
    /// </summary>
    private sealed class StylePresetForm
    {
        public StylePreset draft = null!;
        public TextBox name = null!;
        public ComboBox shape = null!;
        public TextBox fill = null!;
        public CheckBox projectColor = null!;
        public TextBox border = null!;
        public TextBox width = null!;
        public ComboBox line = null!;
        public ComboBox start = null!;
        public ComboBox end = null!;
        public TextBox font = null!;
        public TextBox size = null!;
        public CheckBox bold = null!;
        public TextBox textColor = null!;
        public ComboBox label = null!;
        public ComboBox dates = null!;
        public TextBox icon = null!;
        public CheckBox visible = null!;
        public MainWindow owner = null!;
        public string baseline = "";
        public Action done = null!;
        public GanttSurface preview = null!;
        public DockPanel previewHost = null!;

        public StylePreset Read()
        {
            // Starting from the draft's clone carries over fields without controls, such as Id,
            // which Save uses to find the stored preset.
            var preset = WorkspaceFile.Clone(draft);
            preset.Name = name.Text.Trim();
            preset.Shape = (string)shape.SelectedItem;
            preset.Fill = fill.Text.Trim();
            preset.UseProjectColor = projectColor.IsChecked.GetValueOrDefault();
            preset.Border = border.Text.Trim();
            // Parsing uses the invariant culture, so the decimal separator is '.'. Text that is
            // not a number throws, which IsDirty and RefreshPreview each catch.
            preset.BorderWidth = double.Parse(width.Text, CultureInfo.InvariantCulture);
            preset.LineStyle = (string)line.SelectedItem;
            preset.StartMarker = (string)start.SelectedItem;
            preset.EndMarker = (string)end.SelectedItem;
            preset.Font = font.Text.Trim();
            preset.FontSize = double.Parse(size.Text, CultureInfo.InvariantCulture);
            preset.Bold = bold.IsChecked.GetValueOrDefault();
            preset.TextColor = textColor.Text.Trim();
            preset.LabelPosition = (string)label.SelectedItem;
            preset.DatePosition = (string)dates.SelectedItem;
            preset.Icon = icon.Text;
            preset.PowerPointVisible = visible.IsChecked.GetValueOrDefault();
            StyleEngine.Validate(preset);
            return preset;
        }

        public void Save()
        {
            // Read runs before Execute, so a parse or validation failure throws before the
            // workspace is touched.
            var saved = Read();
            owner._store.Execute("スタイル保存", w =>
            {
                var index = w.StylePresets.FindIndex(x => x.Id == saved.Id);
                // If the preset was deleted while its form was open, the save fails rather than
                // adding the preset again.
                if (index < 0)
                    throw new InvalidDataException("保存先のスタイルは削除されています。");
                w.StylePresets[index] = saved;
            });
            // The baseline moves only after the store accepted the change, so a failed save still
            // counts as dirty.
            baseline = WorkspaceFile.Serialize(saved);
        }

        public bool IsDirty()
        {
            try
            {
                // An unreadable form throws inside Read and is reported as dirty, so invalid input
                // is never treated as unchanged.
                return WorkspaceFile.Serialize(Read()) != baseline;
            }
            catch
            {
                return true;
            }
        }

        public void SaveClick()
        {
            // If Save throws inside Run, the refresh and done() are skipped and the form stays
            // open.
            owner.Run(SaveAndClose);
        }

        private void SaveAndClose()
        {
            Save();
            owner.Refresh("スタイルを保存しました", null);
            done();
        }

        public void RefreshPreview()
        {
            try
            {
                // Builds a sample workspace whose only style is the edited preset, then shows up
                // to seven non-group sample items, one of each listed type.
                var preset = Read();
                var sample = SampleData.Create(null);
                sample.StylePresets = [preset];
                sample.Settings.ActiveView.StylePresetId = preset.Id;
                var items = sample.ScheduleItems
                    .Where(i => i.Type != ItemType.Group)
                    .Take(7)
                    .ToList();
                ItemType[] types =
                [
                    ItemType.Task, ItemType.Milestone, ItemType.ManufacturingStart, ItemType.Phase,
                    ItemType.PeriodEvent, ItemType.Custom, ItemType.Event
                ];
                for (var n = 0; n < items.Count; n++)
                {
                    // n never exceeds 6 because Take(7) caps items.Count at the length of types.
                    var type = types[n];
                    items[n].Type = type;
                    items[n].Name = Types.First(t => t.Value == type).Name;
                    // Predecessors are cleared so the samples have no dependencies between them.
                    items[n].PredecessorIds.Clear();
                    items[n].StylePresetId = preset.Id;
                    // Starts are staggered by two days: n=0 begins at DisplayStart+5 and n=3 at
                    // DisplayStart+11. Point types end on their start day, and the others span 35
                    // days.
                    items[n].StartDate = sample.Settings.ActiveView.DisplayStart.AddDays(n * 2 + 5);
                    var point = type is ItemType.Milestone or ItemType.Event or ItemType.ManufacturingStart;
                    items[n].EndDate = point ? items[n].StartDate : items[n].StartDate.AddDays(35);
                }
                sample.ScheduleItems = items;
                sample.Settings.ActiveView.ShowLateTask = false;
                // Each sample gets its own row under its project, and heading rows are filtered out
                // below.
                sample.Settings.ActiveView.GroupBy1 = GroupAxis.Project;
                preview.SetData(sample,
                    ViewEngine.Build(sample, sample.Settings.ActiveView, DateTime.Today)
                        .Where(r => !r.IsHeading).ToList(),
                    Math.Max(500, previewHost.ActualWidth > 50 ? previewHost.ActualWidth : 500));
            }
            catch
            {
            }
        }

        /// <summary>
        /// One handler per event signature lets every kind of control trigger the same preview
        /// refresh.
        /// </summary>
        public void PreviewText_Changed(object sender, TextChangedEventArgs e) => RefreshPreview();

        public void PreviewSelection_Changed(object sender, SelectionChangedEventArgs e) => RefreshPreview();

        public void PreviewToggle_Changed(object sender, RoutedEventArgs e) => RefreshPreview();

        public void PreviewHost_SizeChanged(object sender, SizeChangedEventArgs e) => RefreshPreview();
    }

    /// <summary>
    /// Holds the controls of one report template editor, following the same read, save and
    /// dirty-check flow as the style form.
    /// </summary>
    private sealed class ReportTemplateForm
    {
        public ReportTemplate draft = null!;
        public TextBox name = null!;
        public ComboBox slideSize = null!;
        public ComboBox title = null!;
        public TextBox header = null!;
        public TextBox tableWidth = null!;
        public TextBox font = null!;
        public TextBox fontSize = null!;
        public TextBox row = null!;
        public CheckBox legend = null!;
        public CheckBox number = null!;
        public TextBox footer = null!;
        public PaginationEditor pagination = null!;
        public MainWindow owner = null!;
        public string baseline = "";
        public Action done = null!;
        public Viewbox preview = null!;

        public ReportTemplate Read()
        {
            var template = WorkspaceFile.Clone(draft);
            template.Name = name.Text.Trim();
            template.SlideSize = (string)slideSize.SelectedItem;
            template.TitleArea = (string)title.SelectedItem;
            template.Header = header.Text;
            // The table width is entered as a percentage: 30 gives 0.3, and the Gantt part then
            // gets the remaining 0.7.
            template.TaskTableWidth = double.Parse(tableWidth.Text, CultureInfo.InvariantCulture) / 100;
            template.GanttWidth = 1 - template.TaskTableWidth;
            template.Font = font.Text;
            template.FontSize = double.Parse(fontSize.Text, CultureInfo.InvariantCulture);
            template.RowHeight = double.Parse(row.Text, CultureInfo.InvariantCulture);
            template.Legend = legend.IsChecked.GetValueOrDefault();
            // Logo is always written as false, whatever the draft held.
            template.Logo = false;
            template.PageNumber = number.IsChecked.GetValueOrDefault();
            template.Footer = footer.Text;
            template.PaginationPolicy = pagination.Read();
            StyleEngine.Validate(template);
            return template;
        }

        public void Save()
        {
            var saved = Read();
            owner._store.Execute("レポートテンプレート保存", w =>
            {
                // Deleting a template while its form is open makes this save throw instead of
                // adding it back.
                var index = w.ReportTemplates.FindIndex(x => x.Id == saved.Id);
                if (index < 0)
                    throw new InvalidDataException("保存先のレポートは削除されています。");
                w.ReportTemplates[index] = saved;
            });
            baseline = WorkspaceFile.Serialize(saved);
        }

        public bool IsDirty()
        {
            try
            {
                // The serialized comparison is against the baseline taken at the last successful
                // save.
                return WorkspaceFile.Serialize(Read()) != baseline;
            }
            catch
            {
                return true;
            }
        }

        public void SaveClick()
        {
            // If Save throws inside Run, the refresh and done() are skipped.
            owner.Run(SaveAndClose);
        }

        private void SaveAndClose()
        {
            Save();
            owner.Refresh("レポートテンプレートを保存しました", null);
            done();
        }

        public void RefreshPreview()
        {
            try
            {
                // Renders only the first page, built from the live workspace and current view. If
                // no page is produced, the index throws and the old preview stays.
                preview.Child = new ReportCanvas(ReportEngine.Build(owner.W, owner.V, Read(),
                    new ReportOptions { Title = "レポートプレビュー", Summary = false, Milestones = false })[0]);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each handler redraws the preview after its control changes.
        /// </summary>
        public void PreviewText_Changed(object sender, TextChangedEventArgs e) => RefreshPreview();

        public void PreviewSelection_Changed(object sender, SelectionChangedEventArgs e) => RefreshPreview();

        public void PreviewToggle_Changed(object sender, RoutedEventArgs e) => RefreshPreview();
    }
}
