/*
 * Builds the view-template editor inside MainWindow. It copies a ViewTemplate draft into WPF
 * controls, shows Pro-only fields only on the Pro edition, and hands every control to one
 * ViewEditorState, which reads them back, tracks changes against a serialized baseline, saves and
 * applies. When a preview surface is given, each edit re-registers the page draft and restarts a
 * 250 ms debounce timer that redraws the preview. The result is a DockPanel with the action
 * buttons at the bottom and the scrollable form above them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// done runs after the view is applied. saveAs picks the save button's label and mode. A
    /// non-null preview turns on live preview, page-draft registration and the preview-refresh
    /// action.
    /// </summary>
    private UIElement BuildViewEditor(ViewTemplate draft, Action done, bool saveAs,
        GanttSurface? preview = null)
    {
        var panel = new StackPanel { Margin = new Thickness(12) };
        panel.Children.Add(Heading(_license.Features.IsPro ? "表示テンプレート設定" : "表示設定", 16));
        var name = new TextBox { Text = draft.Name };
        // The name and description boxes are created on every edition and passed to
        // ViewEditorState, so they still hold the draft's values when they are not placed in the
        // form.
        if (_license.Features.IsPro) Field(panel, "表示名", name);
        var description = new TextBox { Text = draft.Description, AcceptsReturn = true, Height = 58, TextWrapping = TextWrapping.Wrap };
        if (_license.Features.IsPro) Field(panel, "説明", description);
        // Non-Pro editions may only group by None, Project or Member (plus the draft's own axes).
        var allowedAxes = _license.Features.IsPro ? Axes : Axes.Where(new ViewEditorState{draft=draft}.IsAxisOffered).ToArray();
        // Choices are bound before SelectedValue is set, so the draft's axis can match an item.
        // Both combos share the same allowed list.
        var axis1 = new ComboBox(); BindChoices(axis1, allowedAxes); axis1.SelectedValue = draft.GroupBy1;
        var axis2 = new ComboBox(); BindChoices(axis2, allowedAxes); axis2.SelectedValue = draft.GroupBy2;
        var grid = new UniformGrid { Columns = 2 }; var axis1Panel=new StackPanel(); var axis2Panel=new StackPanel();
        Field(axis1Panel,"グループ化 第1",axis1);Field(axis2Panel,"グループ化 第2（任意）",axis2);grid.Children.Add(axis1Panel);grid.Children.Add(axis2Panel);panel.Children.Add(grid);
        var sort = new ComboBox { ItemsSource=new[]{"構造順","開始日順","名前順"},SelectedItem=draft.Sort}; Field(panel,"並び順",sort);
        var depth=new TextBox{Text=draft.HierarchyDepth.ToString()};Field(panel,"グループ見出しの表示深さ（1〜20）",depth);
        // Target ids that are no longer in the workspace get placeholder projects, so they stay
        // visible and selected. For example, with workspace projects A and B and draft targets B
        // and X, the list is A, B, X (placeholder), with B and X preselected.
        var projects=W.Projects.Concat(draft.TargetProjects.Where(id=>W.Projects.All(p=>p.Id!=id)).Select(id=>new Project{Id=id,Name="削除されたプロジェクト"})).ToList();var projectList=new ListBox{SelectionMode=SelectionMode.Multiple,DisplayMemberPath="Name",ItemsSource=projects,Height=92};
        foreach(var p in projects.Where(p=>draft.TargetProjects.Contains(p.Id))) projectList.SelectedItems.Add(p);Field(panel,"対象プロジェクト（選択なし＝すべて / Ctrlで複数選択）",projectList);
        // Members are handled the same way as projects. Missing target ids become placeholders
        // named as deleted members, so the draft's selection survives.
        var members=W.Members.Concat(draft.TargetMembers.Where(id=>W.Members.All(m=>m.Id!=id)).Select(id=>new Member{Id=id,Name="削除された担当者"})).ToList();var memberList=new ListBox{SelectionMode=SelectionMode.Multiple,DisplayMemberPath="Name",ItemsSource=members,Height=80};
        foreach(var m in members.Where(m=>draft.TargetMembers.Contains(m.Id))) memberList.SelectedItems.Add(m);Field(panel,"対象メンバー（選択なし＝すべて）",memberList);
        var start=new DatePicker{SelectedDate=draft.DisplayStart};var end=new DatePicker{SelectedDate=draft.DisplayEnd};var range=new UniformGrid{Columns=2};range.Children.Add(start);range.Children.Add(end);Field(panel,"表示期間 開始 / 終了",range);
        var scale=new ComboBox();BindChoices(scale,Scales);scale.SelectedValue=draft.TimeScale;Field(panel,"時間軸",scale);
        var timeline=TimelineChoices(draft.TimelineProfileId);Field(panel,"時間軸プロファイル",timeline);
        panel.Children.Add(ActionButton("時間軸を編集・保存", () => ManageTimeline(timeline, draft)));
        var tabs=new TabControl{Margin=new Thickness(0,16,0,8)};panel.Children.Add(tabs);
        var filters=new StackPanel{Margin=new Thickness(8)};tabs.Items.Add(new TabItem{Header="フィルター",Content=filters});
        var search=new TextBox{Text=draft.Filters.Search};Field(filters,"タスク名・メモ・タグ検索",search);var category=new TextBox{Text=draft.Filters.Category};Field(filters,"分類（部分一致）",category);var tag=new TextBox{Text=draft.Filters.Tag};Field(filters,"タグ（部分一致）",tag);
        var department=new TextBox{Text=draft.Filters.Department};if(_license.Features.IsPro)Field(filters,"部署（完全一致）",department);var issue=new TextBox{Text=draft.Filters.IssueCategory};if(_license.Features.IsPro)Field(filters,"課題カテゴリ（完全一致）",issue);
        // A null "すべて" choice is put first. When the draft has no status filter, index 0 is
        // selected explicitly rather than relying on SelectedValue matching null.
        var status=new ComboBox();BindChoices(status,(new Choice<ItemStatus?>[]{new(null,"すべて")}).Concat(Statuses.Select(s=>new Choice<ItemStatus?>(s.Value,s.Name))));status.SelectedValue=draft.Filters.Status;if(draft.Filters.Status is null)status.SelectedIndex=0;Field(filters,"状態",status);
        // This local helper creates a checkbox, attaches it to the given panel and returns it for
        // later reading.
        CheckBox Check(Panel parent,string label,bool isChecked){var box=new CheckBox{Content=label,IsChecked=isChecked};parent.Children.Add(box);return box;}
        // The report, external and late boxes are created detached, so they exist for
        // ViewEditorState on every edition. Only Pro attaches them below.
        var important=Check(filters,"重要のみ",draft.Filters.ImportantOnly);var milestones=Check(filters,"マイルストーンのみ",draft.Filters.MilestoneOnly);var report=new CheckBox{Content="報告対象のみ",IsChecked=draft.Filters.ReportOnly};var external=new CheckBox{Content="外部公開可能のみ",IsChecked=draft.Filters.ExternalOnly};var late=new CheckBox{Content="遅延のみ",IsChecked=draft.Filters.LateOnly};
        if (_license.Features.IsPro)
        {
            filters.Children.Add(report); filters.Children.Add(external); filters.Children.Add(late);
        }
        var columns = new StackPanel { Margin = new Thickness(8) };
        tabs.Items.Add(new TabItem { Header = "表示列", Content = columns });
        var checks = new Dictionary<string, CheckBox>();
        // Column i's label comes from TaskGrid.Columns[i], so TaskGrid must have at least
        // ColumnKeys.Length columns in the same order. The column at index 0 is always checked,
        // whatever the draft says.
        for (int i = 0; i < ColumnKeys.Length; i++)
            checks[ColumnKeys[i]] = Check(columns, TaskGrid.Columns[i].Header.ToString()!,
                draft.VisibleColumns.Contains(ColumnKeys[i]) || i == 0);
        // This indexer requires "Name" to be one of ColumnKeys. Disabling its box keeps the user
        // from unchecking it.
        checks["Name"].IsEnabled = false;

        // Pro 版だけが表示スタイル・任意レポート・課題カテゴリを編集できる。
        var appearance = new StackPanel { Margin = new Thickness(8) };
        tabs.Items.Add(new TabItem { Header = _license.Features.IsPro ? "スタイル・連携" : "表示", Content = appearance });
        var today = Check(appearance, "今日の位置を表示", draft.ShowToday);
        var showMilestone = Check(appearance, "マイルストーンを表示", draft.ShowMilestone);
        var showLate = Check(appearance, "遅延タスクをコーラルで強調", draft.ShowLateTask);
        if (_license.Features.IsPro)
            appearance.Children.Add(Note("スタイルはタスク個別の指定を優先します。未指定時は表示の既定スタイルを使用します。"));
        // Both combos select by Id from workspace lists. A draft id that is not in the list leaves
        // the combo empty.
        var styles = new ComboBox { ItemsSource = W.StylePresets, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = draft.StylePresetId };
        if (_license.Features.IsPro) Field(appearance, "既定スタイル", styles);
        var reports = new ComboBox { ItemsSource = W.ReportTemplates, DisplayMemberPath = "Name", SelectedValuePath = "Id", SelectedValue = draft.ReportTemplateId };
        if (_license.Features.IsPro) Field(appearance, "PowerPointのレポート連携先", reports);
        var snapshot = new CheckBox { Content = "Baselineを重ね表示", IsChecked = draft.ShowSnapshot };
        if (_license.Features.IsPro) appearance.Children.Add(snapshot);
        // A draft without a pagination policy edits a fresh default policy object.
        var pagination = new PaginationEditor(draft.PaginationPolicy ?? new(), W);
        if (_license.Features.IsPro)
        {
            var pageHost = new StackPanel();
            pageHost.Children.Add(pagination);
            tabs.Items.Add(new TabItem { Header = "出力ページ設定", Content = pageHost });
        }
        var favorite = new CheckBox { Content = "お気に入り", IsChecked = draft.IsFavorite };
        if (_license.Features.IsPro) panel.Children.Add(favorite);
        // Every closure below (save, apply, dirty check, preview) shares this one state object.
        // Controls that are hidden on non-Pro editions are passed in as well.
        var editorState=new ViewEditorState{draft=draft,owner=this,timeline=timeline,name=name,description=description,axis1=axis1,axis2=axis2,sort=sort,depth=depth,projectList=projectList,memberList=memberList,start=start,end=end,scale=scale,pagination=pagination,search=search,category=category,tag=tag,department=department,issue=issue,status=status,important=important,milestones=milestones,report=report,external=external,late=late,checks=checks,today=today,showMilestone=showMilestone,showLate=showLate,styles=styles,reports=reports,favorite=favorite,snapshot=snapshot,saveAs=saveAs,done=done,preview=preview};
        // SaveTemplate sets the shared saveAs flag before saving. The page-draft entry always
        // passes false, so it saves in place.
        ViewTemplate ReadDraft()=>editorState.ReadTemplate(); bool IsDirty()=>editorState.IsDirty(); void SaveTemplate(bool asNew){editorState.saveAs=asNew;editorState.SaveTemplate();}
        // The baseline is serialized from the controls rather than the draft. IsDirty therefore
        // compares against the form as first shown, including the forced first column.
        editorState.baseline = WorkspaceFile.Serialize(ReadDraft());

        if (preview is not null)
        {
            // The key "テンプレート/{id}" pairs a dirty check with a save-in-place action for this
            // template.
            _pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));
            // Every change calls Stop then Start, so the timer restarts each time. Tick stops it
            // and previews once. Five keystrokes 100 ms apart give a single preview 250 ms after
            // the last one.
            var debounce=new System.Windows.Threading.DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
            debounce.Tick+=(_,_)=>{debounce.Stop();Preview();};
            // Each text change re-registers the page-draft entry and restarts the debounce.
            TextChangedEventHandler markDirty=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            foreach(var box in new[]{name,description,depth,search,category,tag,department,issue})box.TextChanged+=markDirty;
            pagination.Changed+=()=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            // A timeline selection only schedules a preview. It does not touch the page-draft
            // entry.
            timeline.SelectionChanged+=(_,_)=>debounce.Start();
            foreach(var combo in new[]{axis1,axis2,sort,scale,status,styles,reports})combo.SelectionChanged+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            // Click fires on user toggles. The disabled Name box raises none.
            foreach(var check in checks.Values.Concat(new[]{important,milestones,report,external,late,today,showMilestone,showLate,snapshot,favorite}))check.Click+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            projectList.SelectionChanged+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            memberList.SelectionChanged+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            start.SelectedDateChanged+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
            end.SelectedDateChanged+=(_,_)=>{_pageDrafts[$"テンプレート/{draft.Id}"] = (IsDirty, () => SaveTemplate(false));debounce.Stop();debounce.Start();};
        }

        var footer = new DockPanel();
        var actions=new WrapPanel{Margin=new Thickness(8)};
        // Applying goes through Run. Afterwards the baseline becomes the serialization of V, so
        // the form counts as unchanged, and then done runs.
        actions.Children.Add(ActionButton("この表示を適用", () => Run(() =>
        {
            editorState.ApplyNow();
            editorState.baseline=WorkspaceFile.Serialize(V); done();
        }), true));
        if (_license.Features.IsPro)
            actions.Children.Add(ActionButton(saveAs ? "新しいテンプレートとして保存" : "テンプレートを保存", editorState.Save, true));
        if(preview is not null)actions.Children.Add(ActionButton("プレビュー更新", Preview));
        // The refresh is stored by template id, so code outside this editor can redraw this
        // preview.
        if(preview is not null)_templatePreviewActions[draft.Id]=Preview;
        // Actions are docked at the bottom and added first. The ScrollViewer, added last, fills
        // the remaining space.
        DockPanel.SetDock(actions,Dock.Bottom);
        footer.Children.Add(actions);footer.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        void Preview()
        {
            // The draft (with its timeline profile) is drawn over a clone of the current workspace,
            // so the surface has one from the first preview on. Half-typed input keeps the last
            // good preview.
            try { editorState.ShowPreview(ReadDraft()); } catch { }
        }
        // The preview is drawn once as the editor opens, before any edit.
        Preview();
        return footer;
    }
}
