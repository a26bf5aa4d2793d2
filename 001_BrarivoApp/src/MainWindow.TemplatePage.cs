/*
 * Builds two pieces of the main window: the template page, and a modal dialog that changes
 * attributes of many schedule items at once. The template page is a three-column grid. A
 * favourites-first list of view templates sits on the left, an editor host in the middle, and a
 * live preview on the right with an axis header that follows its horizontal scroll. A
 * TemplatePageState object shares the list, editor host, preview and scroll viewer, and handles
 * list selection and creation. The bulk dialog applies only the attributes whose checkboxes are
 * ticked, inside one _store.Execute call, then refreshes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    private void ShowTemplatePage()
    {
        OtherPage.Children.Clear();
        // The page is rebuilt from scratch on every call, so the tab control and everything inside
        // it are new objects each time.
        var tabs = new TabControl();
        OtherPage.Children.Add(tabs);
        // A rebuilt page replaces the cached one, so navigation never shows a stale copy.
        _pageCache["テンプレート"] = tabs;

        var page = new Grid();
        // The left column is fixed at 235 px and the other two share the rest 1 : 0.9. For
        // example, 1235 px of width leaves 1000 px, which gives about 526 px to the editor and 474
        // px to the preview.
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(235) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

        var editorHost = new Border { Margin = new Thickness(8, 0, 8, 0), Background = Brush("#FCFAF5") };
        var preview = _templatePreview;
        // The preview and header controls are shared across rebuilds. A WPF element can have only
        // one parent, so each is detached from the previous page's host before it is placed in a
        // new one below.
        if (preview.Parent is ScrollViewer oldPreviewScroll) oldPreviewScroll.Content = null;
        if (_templateHeader.Parent is Border oldHeaderHost) oldHeaderHost.Child = null;

        // list and previewScroll are filled in further down, before any selection handler is
        // attached, so the state object is complete by the time a selection event reaches it.
        var pageState = new TemplatePageState { owner = this, editorHost = editorHost, preview = preview };
        var left = new DockPanel { Margin = new Thickness(8) };
        page.Children.Add(Card(left));
        // Children[^1] is the card wrapper that was just added, so the column is set on the card
        // rather than on the inner panel.
        Grid.SetColumn(page.Children[^1], 0);
        var top = new StackPanel();
        top.Children.Add(Heading("表示テンプレート", 16));
        top.Children.Add(ActionButton("＋ 新規作成", () =>
        {
            // Pending edits are committed first; if that fails, nothing is created. The license
            // check comes next, and edit rights that aren't granted open the paywall instead.
            if (!CommitPending()) return;
            if (!LicenseStatus.Evaluate(_license.Features, W).AllowEdit) { ShowPaywall(); return; }
            pageState.CreateTemplate();
        }, false));
        // The older create action: it stores a default template at once instead of opening a draft.
        void CreateDefaultTemplate()
        {
            var template = ViewTemplate.DefaultA4();
            CommitMutation("表示テンプレートを作成", w =>
            {
                template.DisplayOrder = w.ViewTemplates.Count;
                w.ViewTemplates.Add(template);
            });
            Refresh($"{template.Name} を作成しました。", template.Id);
        }
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);
        // ToList takes a snapshot of the templates, so the list only changes when the page is
        // rebuilt. Ordering by IsFavorite descending puts starred templates first and keeps the
        // workspace order within each group.
        var list = new ListBox
        {
            ItemsSource = W.ViewTemplates.OrderByDescending(v => v.IsFavorite)
                .Select(v => new Choice<Guid>(v.Id, (v.IsFavorite ? "★  " : "    ") + v.Name)).ToList(),
            DisplayMemberPath = "Name",
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        left.Children.Add(list); pageState.list = list;
        Grid.SetColumn(editorHost, 1); page.Children.Add(editorHost);
        var right = new DockPanel { Margin = new Thickness(10) };
        var previewTitle = Heading("ライブプレビュー", 16);
        DockPanel.SetDock(previewTitle, Dock.Top); right.Children.Add(previewTitle);
        // The header host has a fixed height of 48 and clips its content, so axis labels scrolled
        // past the edges are cut off rather than drawn over neighbouring controls.
        var headerHost = new Border { Height = 48, Background = Brush("#F2EFE7"), ClipToBounds = true, Child = _templateHeader };
        DockPanel.SetDock(headerHost, Dock.Top); right.Children.Add(headerHost);
        var previewScroll = new ScrollViewer
        {
            Content = preview,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        // Every scroll change passes the new horizontal offset to the header, keeping the axis
        // labels lined up with the scrolled preview.
        previewScroll.ScrollChanged += (_, e) => DrawTemplateHeader(e.HorizontalOffset);
        right.Children.Add(previewScroll); pageState.previewScroll = previewScroll;
        page.Children.Add(Card(right));
        Grid.SetColumn(page.Children[^1], 2);
        // The state object's handler is attached before the initial SelectedIndex is set below, so
        // that first selection also reaches it.
        list.SelectionChanged += pageState.OnTemplateSelected;
        // The older editor: the list holds Choice items, so SelectedValue is never a Guid here and
        // TemplatePageState above opens the editor.
        list.SelectionChanged += (_, _) =>
        {
            // Selection changes raised while the page is being rebuilt (_refreshing) are ignored, as
            // is a cleared selection.
            if (_refreshing || list.SelectedValue is not Guid id) return;
            var selected = W.ViewTemplates.First(v => v.Id == id);
            var editing = WorkspaceFile.Clone(selected); var preset = W.StylePresets.FirstOrDefault(p => p.Id == selected.StylePresetId);
            bool canEditTemplate = LicenseStatus.Evaluate(_license.Features, W).AllowEdit;
            editorHost.Child = new TemplateEditor(
                editing, preset, canEditTemplate,
                markDirty: _ =>
                {
                },
                useCustom: customPath =>
                {
                    CommitMutation("報告用ロゴを設定", w =>
                    {
                        var t = w.ViewTemplates.First(v => v.Id == selected.Id);
                        var brand = t.Logo ?? LogoSettings.Default;
                        brand.UseCustom = true;
                        brand.CustomPath = customPath;
                        brand.Mode = LogoMode.ProductWithCustom;
                        t.Logo = brand;
                    });
                    Refresh("アプリケーションロゴと報告用ロゴを設定しました。", selected.Id);
                },
                showPro: () => ShowUpgradeNotice("スタイルプリセット・アプリケーションロゴ", "スタイルのご利用には Pro が必要です。"),
                save: () =>
                {
                    if (!CommitPending()) { list.SelectedValue = selected.Id; return; }
                    var updated = WorkspaceFile.Clone(editing);
                    if (updated.GanttPreset != null) updated.GanttPreset.Id = selected.GanttPreset?.Id ?? Guid.NewGuid();
                    CommitMutation("表示テンプレートを保存", w =>
                    {
                        var i = w.ViewTemplates.FindIndex(v => v.Id == selected.Id);
                        if (i >= 0) w.ViewTemplates[i] = updated; else w.ViewTemplates.Add(updated);
                    });
                    Refresh("表示テンプレートを保存しました。", selected.Id);
                },
                saveAs: newName =>
                {
                    if (!CommitPending()) { list.SelectedValue = selected.Id; return; }
                    var copy = WorkspaceFile.Clone(editing);
                    copy.Name = newName;
                    copy.IsFavorite = false;
                    // Without Pro, a copy that combined the product logo with a custom one falls
                    // back to a mode without the custom logo, picking the custom-with-Brarivo mode
                    // only when a custom logo was in use.
                    if (copy.Logo?.Mode == LogoMode.ProductWithCustom && !_license.Features.IsPro)
                    {
                        copy.Logo.Mode = LogoMode.ProductWithBrarivo;
                        if (copy.Logo.UseCustom) copy.Logo.Mode = LogoMode.CustomWithBrarivo;
                        copy.Logo.UseCustom = false;
                        copy.Logo.CustomPath = null;
                    }
                    copy.Logo ??= LogoSettings.Default;
                    copy.Logo.UseCustom = false;
                    copy.Logo.CustomPath = null;
                    if (copy.Logo.Mode == LogoMode.CustomWithBrarivo) copy.Logo.Mode = LogoMode.ProductWithBrarivo;
                    else if (copy.Logo.Mode == LogoMode.CustomOnly) copy.Logo.Mode = LogoMode.ProductOnly;
                    CommitMutation("表示テンプレートを別名で保存", w =>
                    {
                        copy.DisplayOrder = w.ViewTemplates.Count;
                        w.ViewTemplates.Add(copy);
                    });
                    Refresh($"「{copy.Name}」を保存しました。", copy.Id);
                },
                reset: () =>
                {
                    if (!CommitPending()) { list.SelectedValue = selected.Id; return; }
                    var fresh = ViewTemplate.DefaultA4();
                    CommitMutation("表示テンプレートを初期化", w =>
                    {
                        var i = w.ViewTemplates.FindIndex(v => v.Id == selected.Id);
                        if (i >= 0)
                        {
                            fresh.Id = selected.Id;
                            fresh.IsFavorite = selected.IsFavorite;
                            w.ViewTemplates[i] = fresh;
                        }
                    });
                    Refresh("表示テンプレートを初期化しました。", selected.Id);
                },
                back: null,
                selectTemplate: id => { list.SelectedValue = id; });
            preview.DisplayCalendar = selected.ShowCalendar;
            preview.DisplayOneDayFullCalendar = V.TimeScale == TimeScale.Month;
            preview.DisplayAssigneeLanes = selected.ShowAssigneeLanes;
            preview.SetGrid(selected.VisibleColumns);
            preview.SetPreset(canEditTemplate ? selected.GanttPreset ?? preset : null);
            preview.SetVisuals(IconVisual.Resolve(selected.Icons, V.TimeScale), selected.Gantt ?? GanttVisualSettings.LegacyDefaults);
            preview.DisplayAssignmentTable = selected.Sections.GanttAssignmentTable;
            preview.SetLaneListWidth(selected.LaneListWidthMm * 96 / 25.4);
            previewScroll.ScrollToHorizontalOffset(0);
            PopulateAxisHeader(_templateHeader, _templatePreview.Axis, 0);
            preview.PreviewTemplate(selected, null);
        };
        tabs.Items.Add(new TabItem { Header = "表示テンプレート", Content = page });
        // The same builder makes both library tabs; the boolean alone decides whether it lists
        // style presets (false) or report templates (true).
        tabs.Items.Add(new TabItem { Header = "スタイルプリセット", Content = BuildPresetLibrary(false) });
        tabs.Items.Add(new TabItem { Header = "レポートテンプレート", Content = BuildPresetLibrary(true) });
        // Setting the index raises SelectionChanged for the first entry, a favourite when one
        // exists. An empty workspace uses -1, which leaves nothing selected and the editor host
        // empty.
        list.SelectedIndex = W.ViewTemplates.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Redraws the shared header for the given horizontal scroll offset; the preview's
    /// ScrollChanged handler calls it on every scroll.
    /// </summary>
    private void DrawTemplateHeader(double offset)
    {
        PopulateAxisHeader(_templateHeader, _templatePreview.Axis, offset);
    }

    private void BulkClick(object sender, RoutedEventArgs e)
    {
        // Unsaved edits must commit first, so the bulk change works on saved data.
        if (!CommitPending()) return;
        var ids = SelectedIds();
        // With no multi-selection, the single current item is used. For example, no rows ticked
        // but one task open means ids holds just that task.
        if (ids.Count == 0 && _selected.HasValue) ids.Add(_selected.Value);
        if (ids.Count == 0) { StatusLabel.Text = "一覧で複数タスクを選択してください。"; return; }
        var dialog = new Window
        {
            Owner = this,
            Title = $"{ids.Count}件の属性を一括変更 — Brarivo",
            Width = 560,
            Height = 640,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Heading($"{ids.Count}件を一括変更", 16));
        panel.Children.Add(Note("変更する項目にチェックを付けてください。空欄での適用はその属性をクリアします。"));
        var assigneeOn = new CheckBox { Content = "担当者を変更" };
        var assignee = new TextBox();
        panel.Children.Add(assigneeOn); panel.Children.Add(assignee);
        var categoryOn = new CheckBox { Content = "分類を変更" };
        var category = new TextBox();
        panel.Children.Add(categoryOn); panel.Children.Add(category);
        var issueOn = new CheckBox { Content = "課題カテゴリを変更" };
        var issue = new TextBox();
        panel.Children.Add(issueOn); panel.Children.Add(issue);
        var tagsOn = new CheckBox { Content = "タグを追加" };
        var tags = new TextBox(); panel.Children.Add(tagsOn); panel.Children.Add(tags);
        var styleOn = new CheckBox { Content = "スタイルを変更" };
        // SelectedValuePath "Id" makes SelectedValue the preset's Guid, and the first preset is
        // preselected.
        var style = new ComboBox { ItemsSource = W.StylePresets, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedIndex = 0 };
        // The style controls are added only for Pro. Otherwise styleOn is never shown and stays
        // unchecked, so the style step in the loop never runs.
        if (_license.Features.IsPro) { panel.Children.Add(styleOn); panel.Children.Add(style); }
        var reportOn = new CheckBox { Content = "報告対象を変更" };
        // Report visibility defaults to included, so ticking only reportOn marks the items as
        // reported.
        var report = new CheckBox { Content = "報告に含める", IsChecked = true };
        var reportRow = new WrapPanel(); reportRow.Children.Add(reportOn); reportRow.Children.Add(report);
        panel.Children.Add(reportRow);
        var externalOn = new CheckBox { Content = "外部公開可否を変更" };
        var external = new CheckBox { Content = "公開可能" };
        var externalRow = new WrapPanel(); externalRow.Children.Add(externalOn); externalRow.Children.Add(external);
        panel.Children.Add(externalRow);
        panel.Children.Add(ActionButton("選択タスクに適用", () => Run(() =>
        {
            _store.Execute("属性の一括変更", w =>
            {
                // Names are resolved once, before the loop, and each item later receives its own
                // ToList copy, so no two items share one list instance.
                var assigneeIds = assigneeOn.IsChecked == true
                    ? MemberDirectory.Resolve(w, GridRow.Split(assignee.Text)) : new List<Guid>();
                // Ids that no longer match any schedule item are skipped silently.
                foreach (var item in w.ScheduleItems.Where(i => ids.Contains(i.Id)))
                {
                    // A ticked assignee box replaces the assignee list outright instead of merging
                    // with it.
                    if (assigneeOn.IsChecked == true) item.AssigneeIds = assigneeIds.ToList();
                    // Trimmed text is stored as it is, so a ticked box with a blank field sets an
                    // empty category.
                    if (categoryOn.IsChecked == true) item.Category = category.Text.Trim();
                    if (issueOn.IsChecked == true) item.IssueCategory = issue.Text.Trim();
                    // Tags are appended, not replaced, and Distinct keeps the first occurrence.
                    // For example, existing ["a","b"] plus new ["b","c"] gives ["a","b","c"].
                    if (tagsOn.IsChecked == true) item.Tags = item.Tags.Concat(GridRow.Split(tags.Text)).Distinct().ToList();
                    // With nothing selected, SelectedValue is null, and the item's style is
                    // cleared.
                    if (styleOn.IsChecked == true) item.StylePresetId = style.SelectedValue as Guid?;
                    // IsChecked is a nullable bool; comparing with true turns both null and false
                    // into false.
                    if (reportOn.IsChecked == true) item.IsReportVisible = report.IsChecked == true;
                    if (externalOn.IsChecked == true) item.IsExternalVisible = external.IsChecked == true;
                    // The timestamp is set on every matched item, even when no box was ticked.
                    item.UpdatedAt = DateTime.UtcNow;
                }
            });
            _detailOriginal = null;
            Refresh($"{ids.Count}件の属性を変更しました", null);
            // The dialog closes only after the change and the refresh have both run.
            dialog.Close();
        }), true));
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Dialogs.ApplyChrome(dialog);
        // ShowDialog is modal and blocks this handler until the dialog closes.
        dialog.ShowDialog();
    }
}
