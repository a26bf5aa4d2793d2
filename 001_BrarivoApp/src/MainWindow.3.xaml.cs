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
        var tabs = new TabControl();
        OtherPage.Children.Add(tabs);
        // A rebuilt page replaces the cached one, so navigation never shows a stale copy.
        _pageCache["テンプレート"] = tabs;

        var page = new Grid();
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(235) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        page.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });

        var editorHost = new Border { Margin = new Thickness(8, 0, 8, 0), Background = Brush("#FCFAF5") };
        var preview = _templatePreview;
        // The preview control and header are reused across page builds, so they must be detached
        // from the previous page's hosts first; WPF throws if an element with a logical parent is
        // added to another parent.
        if (preview.Parent is ScrollViewer oldPreviewScroll) oldPreviewScroll.Content = null;
        if (_templateHeader.Parent is Border oldHeaderHost) oldHeaderHost.Child = null;

        var st = new TemplatePageState { owner = this, editorHost = editorHost, preview = preview };
        var left = new DockPanel { Margin = new Thickness(8) };
        page.Children.Add(Card(left));
        Grid.SetColumn(page.Children[^1] as Border, 0);
        var top = new StackPanel();
        top.Children.Add(Heading("表示テンプレート", 16));
        top.Children.Add(ActionButton("＋ 新規作成", () =>
        {
            if (!CommitPending()) return;
            if (!LicenseStatus.Evaluate(_license.Features, W).AllowEdit) { ShowPaywall(); return; }
            st.CreateTemplate();
        }, false));
        DockPanel.SetDock(top, Dock.Top);
        left.Children.Add(top);
        var list = new ListBox
        {
            ItemsSource = W.ViewTemplates.OrderByDescending(v => v.IsFavorite)
                .Select(v => new Choice<Guid>(v.Id, (v.IsFavorite ? "★  " : "    ") + v.Name)).ToList(),
            DisplayMemberPath = "Name",
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
        };
        left.Children.Add(list); st.list = list;
        Grid.SetColumn(editorHost, 1); page.Children.Add(editorHost);
        var right = new DockPanel { Margin = new Thickness(10) };
        var previewTitle = Heading("ライブプレビュー", 16);
        DockPanel.SetDock(previewTitle, Dock.Top); right.Children.Add(previewTitle);
        var headerHost = new Border { Height = 48, Background = Brush("#F2EFE7"), ClipToBounds = true, Child = _templateHeader };
        DockPanel.SetDock(headerHost, Dock.Top); right.Children.Add(headerHost);
        var previewScroll = new ScrollViewer
        {
            Content = preview,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        previewScroll.ScrollChanged += (_, e) => DrawTemplateHeader(e.HorizontalOffset);
        right.Children.Add(previewScroll); st.previewScroll = previewScroll;
        page.Children.Add(Card(right));
        Grid.SetColumn(page.Children[^1] as Border, 2);
        // The editor works on a clone, so edits reach the workspace only through save.
        list.SelectionChanged += st.OnTemplateSelected;
        tabs.Items.Add(new TabItem { Header = "表示テンプレート", Content = page });
        tabs.Items.Add(new TabItem { Header = "スタイルプリセット", Content = BuildPresetLibrary(false) });
        tabs.Items.Add(new TabItem { Header = "レポートテンプレート", Content = BuildPresetLibrary(true) });
        // Selecting the first entry fires SelectionChanged, which builds the editor and preview;
        // with no templates nothing is selected.
        list.SelectedIndex = W.ViewTemplates.Count > 0 ? 0 : -1;
    }

    private void DrawTemplateHeader(double offset)
    {
        PopulateAxisHeader(_templateHeader, _templatePreview.Axis, offset);
    }

    private void BulkClick(object sender, RoutedEventArgs e)
    {
        if (!CommitPending()) return;
        var ids = SelectedIds();
        // When no rows are multi-selected, the single current task is used so the dialog still
        // works for one item.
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
        // Each attribute changes only when its checkbox is ticked; an empty field with the box
        // ticked clears that attribute.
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
        var style = new ComboBox { ItemsSource = W.StylePresets, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedIndex = 0 };
        // The style controls are added only for Pro, so non-Pro users can never tick styleOn and
        // style stays unchanged.
        if (_license.Features.IsPro) { panel.Children.Add(styleOn); panel.Children.Add(style); }
        var reportOn = new CheckBox { Content = "報告対象を変更" };
        var report = new CheckBox { Content = "報告に含める", IsChecked = true };
        var reportRow = new WrapPanel(); reportRow.Children.Add(reportOn); reportRow.Children.Add(report);
        panel.Children.Add(reportRow);
        var externalOn = new CheckBox { Content = "外部公開可否を変更" };
        var external = new CheckBox { Content = "公開可能" };
        var externalRow = new WrapPanel(); externalRow.Children.Add(externalOn); externalRow.Children.Add(external);
        panel.Children.Add(externalRow);
        panel.Children.Add(ActionButton("選択タスクに適用", () => Run(() =>
        {
            _store.Execute("属性の一括変更", (Workspace w) =>
            {
                // Assignee names are resolved once against the workspace being changed, and each
                // item gets its own list copy.
                var assigneeIds = assigneeOn.IsChecked == true
                    ? MemberDirectory.Resolve(w, GridRow.Split(assignee.Text)) : new List<Guid>();
                foreach (var item in w.ScheduleItems.Where(i => ids.Contains(i.Id)))
                {
                    if (assigneeOn.IsChecked == true) item.AssigneeIds = assigneeIds.ToList();
                    if (categoryOn.IsChecked == true) item.Category = category.Text.Trim();
                    if (issueOn.IsChecked == true) item.IssueCategory = issue.Text.Trim();
                    // Tags are added, never replaced, and duplicates are dropped.
                    if (tagsOn.IsChecked == true) item.Tags = item.Tags.Concat(GridRow.Split(tags.Text)).Distinct().ToList();
                    if (styleOn.IsChecked == true) item.StylePresetId = style.SelectedValue as Guid?;
                    if (reportOn.IsChecked == true) item.IsReportVisible = report.IsChecked == true;
                    if (externalOn.IsChecked == true) item.IsExternalVisible = external.IsChecked == true;
                    item.UpdatedAt = DateTime.UtcNow;
                }
            });
            // The detail editor's snapshot is dropped because the bulk change may have altered the
            // task it was showing.
            _detailOriginal = null;
            Refresh($"{ids.Count}件の属性を変更しました", null);
            dialog.Close();
        }), true));
        dialog.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Dialogs.ApplyChrome(dialog);
        dialog.ShowDialog();
    }
}
