using System.Windows;
using System.Windows.Controls;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    /// <summary>Shows the action-plan calendar in OtherPage with the given plan, else the last active one.</summary>
    internal void ShowActionPlanPage(Guid? planId = null)
    {
        _page = "行動計画";
        SchedulePage.Visibility = Visibility.Collapsed;
        OtherPage.Visibility = Visibility.Visible;
        _actionPlanControl ??= new ActionPlanControl(this);
        OtherPage.Children.Clear();
        OtherPage.Children.Add(_actionPlanControl);
        _actionPlanControl.LoadPlan(planId);
        Refresh();
    }

    internal void NavigateToSchedule() => NavigateClick(new Button { Tag = "日程" }, new RoutedEventArgs());

    internal void NavigateToTask(Guid taskId)
    {
        NavigateToSchedule();
        if (_page == "日程" && W.ScheduleItems.Any(i => i.Id == taskId)) Select(taskId);
    }

    /// <summary>The output page prints the schedule view, so the view is narrowed to the plan's period and project first.</summary>
    internal void ShowOutputForActionPlan(ActionPlan plan)
    {
        V.DisplayStart = plan.StartDate;
        V.DisplayEnd = plan.EndDate;
        if (plan.ParentProjectId is { } project) V.TargetProjects = [project];
        NavigateClick(new Button { Tag = "出力" }, new RoutedEventArgs());
    }
}
