using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Brarivo.Core;

namespace Brarivo.App;

/// <summary>
/// Modal editor for one day's lanes: each slot keeps the plan's base lane or shows one member; the
/// plan is only changed when Save is clicked.
/// </summary>
public sealed class DayLaneSettingsDialog : Window
{
    public DayLaneSettingsDialog(MainWindow owner, ActionPlan plan, DateTime date)
    {
        Owner = owner;
        Title = $"{date:M/d (ddd)} のレーン構成";
        Width = 460;
        Height = 460;
        DockPanel root = new() { Margin = new Thickness(20, 16, 20, 16) };
        Button ok = ActionPlanSettingsDialog.Frame(this, root);

        StackPanel stack = new() { Margin = new Thickness(0, 0, 10, 0) };
        List<LaneDefinition> baseLanes = plan.LaneDefinitions;
        stack.Children.Add(new TextBlock
        {
            Text = "この日だけ各レーン（スロット）に表示する担当者を設定します。「基本設定」のスロットは計画全体の構成で表示されます。" + (baseLanes.Count == 0 ? "\n先に「メンバー」で基本レーンを設定してください。" : ""),
            FontSize = 11,
            Foreground = (Brush)new BrushConverter().ConvertFromString("#5A6760")!,
            Margin = new Thickness(0, 0, 0, 14),
            TextWrapping = TextWrapping.Wrap
        });

        List<LaneDefinition> dayLanes = plan.GetLanesForDate(date);
        List<ComboBox> combos = [];
        // One slot per base lane. With no base lanes there are no slots, and Save only stores the
        // plan again.
        for (int i = 0; i < baseLanes.Count; i++)
        {
            // A slot shows its member only while it is overridden for this day.
            bool custom = plan.DayLaneAssignments.Any(a => a.Date.Date == date.Date && a.SlotIndex == i && a.LaneDefinitionId.HasValue);
            // A slot that is not overridden for this day shows the base choice, even when its lane
            // has members.
            Guid? current = custom && dayLanes[i].MemberIds.Count > 0 ? dayLanes[i].MemberIds[0] : null;
            // Archived members are left out, except the one the slot currently shows, so an
            // existing override can still be displayed and kept.
            List<Choice<Guid?>> choices = [new(null, $"(基本設定: {baseLanes[i].DisplayName})"), .. owner.Store.Data.Members.Where(m => !m.IsArchived || m.Id == current).Select(m => new Choice<Guid?>(m.Id, m.Name))];
            ComboBox combo = new() { ItemsSource = choices, DisplayMemberPath = "Name", Height = 28, SelectedItem = choices.FirstOrDefault(c => c.Value == current) ?? choices[0] };
            stack.Children.Add(new TextBlock { Text = $"スロット {i + 1}", FontSize = 11, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3) });
            stack.Children.Add(combo);
            combos.Add(combo);
        }

        ok.Click += (_, _) =>
        {
            // Every slot is written, unchanged ones included.
            for (int i = 0; i < combos.Count; i++)
            {
                Guid? memberId = ((Choice<Guid?>)combos[i].SelectedItem).Value;
                Member? member = owner.Store.Data.Members.FirstOrDefault(m => m.Id == memberId);
                // The base choice, or a member no longer in the store, clears the slot's override
                // for this date.
                plan.SetDayLaneAssignment(date, i, member == null ? null : plan.EnsureLaneForMember(member).Id);
            }
            owner.Store.UpdateActionPlan(plan);
            DialogResult = true;
        };

        root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Content = root;
    }
}
