using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

/// <summary>
/// Modal editor for a plan's title, period, display hours, snap, week start, parent task and memo;
/// the plan is only changed when Save is clicked.
/// </summary>
public sealed class ActionPlanSettingsDialog : Window
{
    public ActionPlanSettingsDialog(MainWindow owner, ActionPlan plan)
    {
        Owner = owner;
        Title = "行動計画の設定";
        Width = 480;
        Height = 600;
        DockPanel root = new() { Margin = new Thickness(20, 16, 20, 16) };
        Button ok = Frame(this, root);

        StackPanel stack = new() { Margin = new Thickness(0, 0, 10, 0) };
        // Twenty-five entries, "00:00" to "24:00", so an entry's index equals its hour and 24:00
        // lets the display run to the end of the day.
        List<string> hours = Enumerable.Range(0, 25).Select(h => $"{h:D2}:00").ToList();
        TextBox title = new() { Text = plan.Title, Height = 28 };
        DatePicker start = new() { SelectedDate = plan.StartDate }, end = new() { SelectedDate = plan.EndDate };
        // The end hour is capped at 24 and truncated, so 17.5 hours selects 17:00. The start uses
        // the Hours component, so a start of a full day or more wraps.
        ComboBox fromHour = new() { ItemsSource = hours, SelectedIndex = plan.DisplayStartTime.Hours }, toHour = new() { ItemsSource = hours, SelectedIndex = (int)Math.Min(24, plan.DisplayEndTime.TotalHours) };
        // A snap value outside this list leaves nothing selected, and Save then keeps the plan's
        // current snap.
        ComboBox snap = new() { ItemsSource = new[] { 5, 10, 15, 30, 60 }, SelectedItem = plan.SnapMinutes };
        var ja = new System.Globalization.CultureInfo("ja-JP").DateTimeFormat;
        List<Choice<DayOfWeek>> days = Enum.GetValues<DayOfWeek>().Select(d => new Choice<DayOfWeek>(d, ja.GetDayName(d))).ToList();
        // A week start that is not in the list falls back to the first day.
        ComboBox weekStart = new() { ItemsSource = days, DisplayMemberPath = "Name", SelectedItem = days.FirstOrDefault(d => d.Value == plan.WeekStartDay) ?? days[0] };
        // Groups cannot be parent tasks. The "no parent" entry comes first so that it is the
        // fallback.
        List<Choice<Guid?>> tasks = [new(null, "(上位タスクなし)"), .. owner.Store.Data.ScheduleItems.Where(i => i.Type != ItemType.Group).Select(i => new Choice<Guid?>(i.Id, i.Name))];
        ComboBox parent = new() { ItemsSource = tasks, DisplayMemberPath = "Name", SelectedItem = tasks.FirstOrDefault(t => t.Value == plan.ParentTaskId) ?? tasks[0] };
        TextBox memo = new() { Text = plan.Memo, Height = 70, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap };
        foreach (var (label, input) in new (string, FrameworkElement)[] { ("タイトル", title), ("開始日", start), ("終了日", end), ("表示開始時刻", fromHour), ("表示終了時刻", toHour), ("時刻の刻み（分）", snap), ("週の開始曜日", weekStart), ("上位タスク", parent), ("メモ", memo) })
        {
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3) });
            stack.Children.Add(input);
        }

        ok.Click += (_, _) =>
        {
            // The end date may equal the start date, but the display end hour must be strictly
            // later than the start hour.
            if (string.IsNullOrWhiteSpace(title.Text) || start.SelectedDate is not { } s || end.SelectedDate is not { } e || e < s || toHour.SelectedIndex <= fromHour.SelectedIndex)
            {
                Dialogs.Show(this, "タイトル、開始日以降の終了日、開始より後の表示終了時刻を指定してください。", "Brarivo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The plan is changed only after every check passes, so a rejected Save leaves it
            // untouched.
            plan.Title = title.Text.Trim();
            plan.StartDate = s;
            plan.EndDate = e;
            plan.DisplayStartTime = TimeSpan.FromHours(fromHour.SelectedIndex);
            plan.DisplayEndTime = TimeSpan.FromHours(toHour.SelectedIndex);
            plan.SnapMinutes = snap.SelectedItem as int? ?? plan.SnapMinutes;
            plan.WeekStartDay = ((Choice<DayOfWeek>)weekStart.SelectedItem).Value;
            plan.ParentTaskId = ((Choice<Guid?>)parent.SelectedItem).Value;
            // The project follows the chosen task; a plan without a task keeps its project link.
            if (plan.ParentTaskId is { } taskId) plan.ParentProjectId = owner.Store.Data.ScheduleItems.Single(i => i.Id == taskId).ProjectId;
            plan.Memo = memo.Text.Trim();
            // The store is told only after all fields are written, so it sees one complete change.
            owner.Store.UpdateActionPlan(plan);
            DialogResult = true;
        };

        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }

    /// <summary>
    /// The plan dialogs' shared frame: centred, fixed size, the paper background and a bottom bar
    /// with 保存 and キャンセル; returns 保存.
    /// </summary>
    internal static Button Frame(Window window, DockPanel root)
    {
        // Shared by every plan dialog. Call it before adding the content, because it docks the
        // button bar first.
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.ResizeMode = ResizeMode.NoResize;
        window.Background = (Brush)new BrushConverter().ConvertFromString("#FCFAF5")!;
        DockPanel actionPanel = new() { Margin = new Thickness(0, 14, 0, 0) };
        DockPanel.SetDock(actionPanel, Dock.Bottom);
        Button cancel = new() { Content = "キャンセル", Style = (Style)Application.Current.FindResource("Secondary"), Width = 96, Height = 32 };
        // Setting DialogResult on a modal window closes it.
        cancel.Click += (_, _) => window.DialogResult = false;
        // IsDefault makes Enter trigger Save.
        Button ok = new() { Content = "保存", Style = (Style)Application.Current.FindResource("Primary"), Width = 96, Height = 32, HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true };
        actionPanel.Children.Add(ok);
        actionPanel.Children.Add(cancel);
        // The bar is docked at the bottom before the caller adds its content, so the content,
        // added last, fills the rest of the DockPanel.
        root.Children.Add(actionPanel);
        return ok;
    }
}
