/*
 * Nested helper classes of MainWindow hold controls, ids and the owning window so their methods
 * can serve as event handlers and LINQ predicates. ViewEditorState reads its controls into a
 * validated clone of the draft template. It saves that clone through the store and detects unsaved
 * edits by comparing serialized snapshots with a baseline. PreviewDebounce restarts a timer on
 * every control change and redraws the preview once input pauses. TemplatePageState and
 * TemplateEditorActions open, cache, duplicate and delete template editors, and SettingsPageState
 * backs the settings page links, member archiving and its own snapshot-based change tracking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Automation;
using Microsoft.Win32;
using Brarivo.Core;
namespace Brarivo.App;
public partial class MainWindow : Window
{
private sealed partial class UiVerificationScope
{
/// <summary>
/// Each predicate here compares Ids against a field of the scope, so it can be handed directly to
/// calls such as Single or Any.
/// </summary>
internal bool IsTypedRowItem(ScheduleItem i){return i.Id == typedRow.Id;}
internal bool IsTypedRow(GridRow r){return r.Id == typedRow.Id;}
/// <summary>
/// Single throws unless exactly one item has the changed Id. The end date moves five days later,
/// which is the shift IsExpectedDiff then looks for as "+5日".
/// </summary>
internal void DelayChangedItem(Workspace w){
        ScheduleItem item = w.ScheduleItems.Single(IsChangedItem);
        item.EndDate = item.EndDate.AddDays(5.0);
        item.ChangeReason = "部品納入遅延";}
internal bool IsChangedItem(ScheduleItem i){return i.Id == changed;}
internal bool IsExpectedDiff(ScheduleDiff d){return d.ItemId == changed && d.Change == "終了変更" && d.Delta == "+5日";}
/// <summary>
/// Matches text shapes right of 40% of the slide width whose Y lies in the first row band
/// [ContentTop, ContentTop + RowHeight). For example, with width 1000 a shape needs X &gt; 400.
/// </summary>
internal bool IsDeltaLabel(ReportShape s){return s.Kind == "text" && s.X > slide.Width * 0.4 && s.Y >= slide.Layout.ContentTop && s.Y
            < slide.Layout.ContentTop + slide.Layout.RowHeight;}
/// <summary>
/// The buffer holds four bytes per pixel and n is a pixel index. For n = 3 the test reads bytes 12
/// to 15: the first under 100, the next two under 80, the last over 200.
/// </summary>
internal bool IsDarkPixel(int n){return pixels[n * 4] < 100 && pixels[n * 4
            + 1] < 80 && pixels[n * 4 + 2] < 80
            && pixels[n * 4 + 3] > 200;}
internal bool IsCustomItem(ScheduleItem i){return i.Id == customId;}
}
/// <summary>
/// Carries an Id so Matches can be passed as a predicate delegate.
/// </summary>
private sealed class ItemIdMatch
{
public Guid id;
internal bool Matches(ScheduleItem i){return i.Id == id;}
}
/// <summary>
/// Fields are filled in by the editor builder. draft is the template being edited and is never
/// modified by ReadTemplate, and baseline is the serialized template as of the last save.
/// </summary>
private sealed class ViewEditorState
{
public ViewTemplate draft;
public MainWindow owner;
public ComboBox timeline;
public TextBox name;
public TextBox description;
public ComboBox axis1;
public ComboBox axis2;
public ComboBox sort;
public TextBox depth;
public ListBox projectList;
public ListBox memberList;
public DatePicker start;
public DatePicker end;
public ComboBox scale;
public PaginationEditor pagination;
public TextBox search;
public TextBox category;
public TextBox tag;
public TextBox department;
public TextBox issue;
public ComboBox status;
public CheckBox important;
public CheckBox milestones;
public CheckBox report;
public CheckBox external;
public CheckBox late;
public Dictionary<string, CheckBox> checks;
public CheckBox today;
public CheckBox showMilestone;
public CheckBox showLate;
public ComboBox styles;
public ComboBox reports;
public CheckBox favorite;
public CheckBox snapshot;
public bool saveAs;
public string baseline;
public Action done;
public GanttSurface preview;
/// <summary>
/// None, Project and Member are always offered, plus whatever axes the draft already uses, so a
/// stored axis outside those three stays selectable.
/// </summary>
internal bool IsAxisOffered(Choice<GroupAxis> choice){GroupAxis axis = choice.Value;
          return axis == GroupAxis.None || axis == GroupAxis.Project || axis == GroupAxis.Member || axis == draft.GroupBy1 || axis == draft.GroupBy2;}
/// <summary>
/// True when an Id kept in the draft no longer matches any project in the workspace.
/// </summary>
internal bool IsMissingProject(Guid id){return !owner.W.Projects.Any(p => p.Id == id);}
internal bool IsSelectedProject(Project p){return draft.TargetProjects.Contains(p.Id);}
internal bool IsMissingMember(Guid id){return !owner.W.Members.Any(m => m.Id == id);}
internal bool IsSelectedMember(Member m){return draft.TargetMembers.Contains(m.Id);}
/// <summary>
/// The Guid.Empty placeholder stands for no profile and is passed on as null. When the profile
/// editor returns null, the combo box is left untouched.
/// </summary>
internal void EditTimeline(){Guid? current = timeline.SelectedValue is Guid id && id != Guid.Empty ? id : null;
        Guid? edited =
            owner.ShowTimelineProfileEditor(current);
        if (edited.HasValue)
        {
        // The choices are rebuilt with the placeholder first so a newly created profile appears
        // before it is selected.
        MainWindow.BindChoices(timeline, new Choice<Guid> [] { new Choice<Guid>(Guid.Empty, "既存の時間軸を使用") }.Concat(owner.W.TimelineProfiles.Select(p => new Choice<Guid>(p.Id, p.Name))));
        timeline.SelectedValue = edited.Value;
        }}
/// <summary>
/// Starts from a clone of the draft so fields without a control, such as Id, carry over. Every call
/// validates and may throw InvalidDataException, so callers either go through owner.Run or catch.
/// </summary>
internal ViewTemplate ReadTemplate(){ViewTemplate template =
            WorkspaceFile.Clone(draft);
        template.Name = name.Text.Trim();
        WorkspaceFile.CheckName(template.Name);
        template.Description =
            description.Text;
        template.GroupBy1 = (GroupAxis) axis1.SelectedValue;
        template.GroupBy2 = (GroupAxis) axis2.SelectedValue;
        template.Sort =
            sort.SelectedItem?.ToString() ?? "構造順";
        // A text that is not an integer or a number outside 1 to 20 is rejected; for
        // example "0", "21" and "abc" all reject.
        if (!int.TryParse(depth.Text, out int hierarchyDepth) || hierarchyDepth < 1 || hierarchyDepth > 20)
        {
          throw new InvalidDataException("表示深さは1〜20で指定してください。");
        }
        template.HierarchyDepth
            = hierarchyDepth;
        template.TargetProjects = projectList.SelectedItems.OfType<Project>().Select(p => p.Id).ToList();
        template.TargetMembers = memberList.SelectedItems.OfType<Member>().Select(m => m.Id).ToList();
        // A missing date throws through the conditional's throw expression before CheckDates runs.
        template.DisplayStart = start.SelectedDate.HasValue ? start.SelectedDate.Value : throw new InvalidDataException("開始日を指定してください。");
        template.DisplayEnd = end.SelectedDate.HasValue ? end.SelectedDate.Value : throw new InvalidDataException("終了日を指定してください。");
        WorkspaceFile.CheckDates(template.DisplayStart,
            template.DisplayEnd);
        template.TimeScale = (TimeScale) scale.SelectedValue;
        // The placeholder Guid.Empty maps to null, meaning no timeline profile.
        template.TimelineProfileId
            = timeline.SelectedValue is Guid profileId && profileId != Guid.Empty ? profileId : null;
        // Without Pro the pagination policy stays as cloned from the draft.
        if (owner._license.Features.IsPro)	{ template.PaginationPolicy = pagination.Read(); }
        // Filters start as a fresh copy of the draft's filters, so any filter field without a
        // control keeps its draft value.
        template.Filters = WorkspaceFile.Clone(draft.Filters);
        template.Filters.Search = search.Text;
        template.Filters.Category = category.Text;
        template.Filters.Tag = tag.Text;
        template.Filters.Department = department.Text;
        template.Filters.IssueCategory = issue.Text;
        // Either a non-Choice item or a choice whose value is null leaves the status filter null.
        Choice<ItemStatus?> statusChoice = status.SelectedItem as Choice<ItemStatus?>;
        template.Filters.Status = (statusChoice == null ? null : statusChoice.Value);
        template.Filters.ImportantOnly = important.IsChecked.GetValueOrDefault();
        template.Filters.MilestoneOnly = milestones.IsChecked.GetValueOrDefault();
        template.Filters.ReportOnly
            = report.IsChecked.GetValueOrDefault();
        template.Filters.ExternalOnly = external.IsChecked.GetValueOrDefault();
        template.Filters.LateOnly = late.IsChecked.GetValueOrDefault();
                
        // Columns are kept in the dictionary's enumeration order.
        template.VisibleColumns = checks.Where(x => x.Value.IsChecked.GetValueOrDefault()).Select(x => x.Key).ToList();
        template.ShowToday = today.IsChecked.GetValueOrDefault();
        template.ShowMilestone = showMilestone.IsChecked.GetValueOrDefault();
        template.ShowLateTask = showLate.IsChecked.GetValueOrDefault();
            
        // The `as Guid?` casts give null when the selected value is not a Guid.
        template.StylePresetId = styles.SelectedValue as Guid?;
        template.ReportTemplateId = reports.SelectedValue
            as Guid?;
        template.IsFavorite = favorite.IsChecked.GetValueOrDefault();
        template.ShowSnapshot = snapshot.IsChecked.GetValueOrDefault();
        return template;}
/// <summary>
/// index is -1 for save-as or when the Id is absent. In that case a new Guid is assigned, so
/// save-as never overwrites the original. The active view gets its own clone rather than the list
/// entry.
/// </summary>
internal void SaveTemplate(){ViewTemplate v = ReadTemplate();
        owner._store.Execute("表示テンプレート保存", w =>
        {
        int index = !saveAs ? w.ViewTemplates.FindIndex(x => x.Id == v.Id) : -1;
        if (index < 0)
        {
        v.Id = Guid.NewGuid();
        w.ViewTemplates.Add(v);
        }
        else
        {
        w.ViewTemplates[index] = v;
        }
        w.Settings.ActiveView = WorkspaceFile.Clone(v);}
        );
        // v.Id is read after Execute, so it reflects the new Id if Execute has already run the
        // lambda. Later saves then replace that same entry.
        draft.Id
            = v.Id;
        saveAs = false;
        // Resetting the baseline from a fresh read makes IsDirty false right after a save.
        baseline = WorkspaceFile.Serialize(ReadTemplate());}
/// <summary>
/// Any validation failure counts as dirty, so an editor holding invalid text is treated as having
/// unsaved changes.
/// </summary>
internal bool IsDirty(){try
        {
        return WorkspaceFile.Serialize(ReadTemplate()) != baseline;
        }
        catch
        {
        return true;
        }}
internal void Apply(){owner.Run(ApplyNow);}
/// <summary>
/// Sets the active view directly on the live workspace, not through the store. The template is read
/// again for the preview so each consumer gets its own instance.
/// </summary>
internal void ApplyNow(){owner.W.Settings.ActiveView = ReadTemplate();
        owner.Refresh("表示設定を適用しました");
        ShowPreview(ReadTemplate());}
internal void Save(){owner.Run(SaveNow);}
internal void SaveNow(){SaveTemplate();
        owner.Refresh("表示テンプレートを保存しました");
        done();}
internal void Preview(){owner.Run(PreviewNow);}
internal void PreviewNow(){ShowPreview(ReadTemplate());}
/// <summary>
/// Skipped when there is no preview surface or when another template's editor is current, for
/// example after a debounce tick from an editor that was switched away.
/// </summary>
internal void ShowPreview(ViewTemplate v){if (preview == null)
        {
        return;
        }
        if (owner._currentTemplateEditor != draft.Id)
        {
        return;
        }
        // The preview draws a workspace clone with the active view replaced, so live settings stay
        // unchanged. Its width is at least 420.
        Workspace copy = WorkspaceFile.Clone(owner.W);
        copy.Settings.ActiveView = v;
        preview.SetData(copy, ViewEngine.Build(copy,
            v, DateTime.Today), Math.Max(420.0, preview.ActualWidth));
        owner.DrawTemplateHeader(0.0);}
internal void RefreshPreview(){ShowPreview(ReadTemplate());}
}
private sealed class ProjectIdMatch
{
public Guid id;
internal bool Matches(Project p){return p.Id == id;}
}
private sealed class MemberIdMatch
{
public Guid id;
internal bool Matches(Member m){return m.Id == id;}
}
/// <summary>
/// Each change restarts the timer, so the preview redraws only after the interval passes with no
/// further change. The tick stops the timer so it fires once, and read errors from half-typed input
/// are swallowed.
/// </summary>
private sealed class PreviewDebounce
{
public DispatcherTimer debounce;
public ViewEditorState editor;
internal void OnTick(object sender, EventArgs e)
{debounce.Stop();
    try
    {
    editor.ShowPreview(editor.ReadTemplate());
    }
    catch
    {
    }}
internal void Restart(){debounce.Stop();
        debounce.Start();}
internal void OnTextChanged(object sender, TextChangedEventArgs e){Restart();}
internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e){Restart();}
internal void OnToggled(object sender, RoutedEventArgs e){Restart();}
}
private sealed class TemplatePageState
{
public MainWindow owner;
public ScrollViewer previewScroll;
public Border editorHost;
public GanttSurface preview;
public ListBox list;
/// <summary>
/// New templates begin as a clone of the current view V.
/// </summary>
internal void CreateTemplate(){ViewTemplate template =
            WorkspaceFile.Clone(owner.V);
        template.Name = "新しい表示テンプレート";
        OpenEditor(template, true);}
/// <summary>
/// Only horizontal scrolling redraws the header, passing the offset so it lines up with the
/// scrolled preview.
/// </summary>
internal void OnPreviewScrolled(object sender, ScrollChangedEventArgs e){if (e.HorizontalChange != 0.0)
        {
        owner.DrawTemplateHeader(previewScroll.HorizontalOffset);
        }}
/// <summary>
/// Editors are cached per template Id so switching back keeps unsaved control state; a clean one is
/// built again from the stored template, and new templates skip the cache and always get a fresh Id.
/// </summary>
internal void OpenEditor(ViewTemplate draft, bool create){TemplateEditorActions commands = new TemplateEditorActions();
        commands.page = this;
        commands.draft = draft;
        // Reuse requires all three: not creating, a cached element, and a pending draft that
        // reports Dirty. Otherwise a new editor is built.
        if (!create && owner._templateEditorCache.TryGetValue(draft.Id, out UIElement cached) && owner._pageDrafts.TryGetValue("テンプレート/" + draft.Id, out var pending) && pending.Dirty())
        {
        owner._currentTemplateEditor = draft.Id;
        // A WPF element can have only one parent, so the cached editor is detached from its old
        // Border before being hosted again.
        if (cached is FrameworkElement e && e.Parent is Border p)
        {
        p.Child = null;
        }
        editorHost.Child = cached;
        // Re-runs the stored preview redraw so the reused editor shows current data.
        if (owner._templatePreviewActions.TryGetValue(draft.Id, out Action redrawCached))
        {
        owner.Run(redrawCached);
        }
        return;
        }
        if (create)
        {
        draft.Id = Guid.NewGuid();
        }
        owner._currentTemplateEditor = draft.Id;
        DockPanel page = new DockPanel();
        WrapPanel actions = new WrapPanel();
        DockPanel.SetDock(actions, Dock.Top);
        page.Children.Add(actions);
        actions.Children.Add(MainWindow.ActionButton("複製", commands.Duplicate));
        actions.Children.Add(MainWindow.ActionButton("削除", commands.Delete));
        page.Children.Add(owner.BuildViewEditor(draft, owner.ShowTemplatePage, create, preview));
        editorHost.Child = page;
        // Overwrites any earlier cached editor for this Id.
        owner._templateEditorCache[draft.Id] = page;}
internal void OnTemplateSelected(object sender, SelectionChangedEventArgs e){Choice<Guid> choice = list.SelectedItem as Choice<Guid>;
        if (choice != null)
        {
        // Editing a clone keeps the stored template unchanged until saved. Single throws if the Id
        // is no longer present.
        OpenEditor(WorkspaceFile.Clone(owner.W.ViewTemplates.Single(v => v.Id == choice.Value)), false);
        }}
}
private sealed class TemplateEditorActions
{
public ViewTemplate draft;
public TemplatePageState page;
/// <summary>
/// The copy is opened with create set, so OpenEditor assigns it a new Id.
/// </summary>
internal void Duplicate(){ViewTemplate copy = WorkspaceFile.Clone(draft);
        copy.Name = copy.Name + "（コピー）";
        page.OpenEditor(copy, true);}
internal void Delete(){page.owner.Run(DeleteNow);}
/// <summary>
/// After confirmation, removes the template through the store, then drops the draft and cache
/// entries under the same keys OpenEditor uses, and rebuilds the page.
/// </summary>
internal void DeleteNow(){if (!page.owner.Confirm("表示テンプレート「" + draft.Name + "」を削除しますか？日程データは残ります。"))
        {
        return;
        }
        page.owner._store.Execute("表示テンプレート削除", RemoveFrom);
        page.owner._pageDrafts.Remove("テンプレート/" + draft.Id);
        page.owner._templateEditorCache.Remove(draft.Id);
        page.owner.Refresh("テンプレートを削除しました");
        page.owner.ShowTemplatePage();}
/// <summary>
/// Removes every template with the draft's Id, or none if it is already gone.
/// </summary>
internal void RemoveFrom(Workspace w){w.ViewTemplates.RemoveAll(IsDraft);}
internal bool IsDraft(ViewTemplate v){return v.Id == draft.Id;}
}
private sealed class TemplateChoiceMatch
{
public Choice<Guid> choice;
internal bool Matches(ViewTemplate v){return v.Id == choice.Value;}
}
private sealed partial class SettingsPageState
{
public MainWindow owner;
public DataGrid grid;
public TextBox name;
public ComboBox autosave;
public ComboBox densityCombo;
public System.Collections.ObjectModel.ObservableCollection<Member> members;
public string baseline;
public HashSet<Guid> initialMemberIds;
internal void ShowProduct(){owner.Run(ShowProductNow);}
/// <summary>
/// Uses AppLinks.ProductPage when it is set and otherwise falls back to a bundled document.
/// </summary>
internal void ShowProductNow(){string productPage = AppLinks.ProductPage;
            if (productPage != null)
            {
            MainWindow.OpenExternal(productPage);
            }
            else
            {
            owner.OpenDocument("Brarivo Proについて.md");
            }}
/// <summary>
/// Opens fixed external pages through owner.Run.
/// </summary>
internal void OpenHomePage(){owner.Run(() => MainWindow.OpenExternal("https://planner-vendor.example"));}
internal void OpenSupportPage(){owner.Run(() => MainWindow.OpenExternal("https://planner-vendor.example/support"));}
internal void ShowTerms(){owner.Run(ShowTermsNow);}
internal void ShowTermsNow(){owner.OpenDocument("利用規約.md");}
internal void ShowPrivacy(){owner.Run(ShowPrivacyNow);}
internal void ShowPrivacyNow(){owner.OpenDocument("プライバシー.md");}
internal void OpenViewEditor(){owner.OpenViewEditor(false);}
/// <summary>
/// Does nothing without a selection. It marks the member object in the page's list, not the
/// workspace, and refreshes the grid so the change shows.
/// </summary>
internal void ArchiveSelected(){Member member = grid.SelectedItem
            as Member;
        if (member == null)
        {
        return;
        }
        member.IsArchived = true;
        grid.Items.Refresh();}
/// <summary>
/// Serializes the editable values and member list together. Comparing the result with baseline
/// tells whether the page has unsaved edits.
/// </summary>
internal string Snapshot(){return WorkspaceFile.Serialize(new
            {
            Name = name.Text,
            AutoSave =
                autosave.SelectedItem,
            Density = densityCombo.SelectedIndex,
            Members = members.ToList()
            }
            );}
/// <summary>
/// Appends clones of workspace members not yet listed. If the page was clean beforehand, the
/// baseline is reset so these additions do not count as user edits; an already dirty page keeps its
/// old baseline.
/// </summary>
internal void AddNewMembers(){bool wasDirty = Snapshot() != baseline;
        foreach (Member member in owner.W.Members.Where(IsNotListed))
        {
        members.Add(WorkspaceFile.Clone(member));
        }
        if (!wasDirty)
        {
        baseline = Snapshot();
        }}
/// <summary>
/// Scans the listed members linearly for each workspace member checked.
/// </summary>
internal bool IsNotListed(Member m){return !members.Any(x => x.Id == m.Id);}
}
}
