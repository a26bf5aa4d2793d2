/*
 * Turns a workspace's schedule items into the ordered flat row list a timeline view displays.
 * Build resolves the view and filters the items. It then either walks each project's parent tree,
 * adding summary rows for group items, or buckets items by up to two grouping axes with a summary
 * row ahead of each bucket. IsLate feeds the late-only filter and Workload feeds the member
 * headers.
 */
namespace Brarivo.Core;

public static class ViewEngine
{
    public static List<ScheduleRow> Build(Workspace w, ViewTemplate view, DateTime today)
    {
        // Every filter, date window and grouping setting below comes from the resolved view, not
        // the argument.
        view = TimelineProfileService.ResolveView(w, view, today);
        // Every item's ProjectId and assignee Ids must exist here, or the indexers below throw; a
        // duplicate Id makes ToDictionary throw.
        var projects = w.Projects.ToDictionary(p => p.Id);
        var members = w.Members.ToDictionary(m => m.Id);
        // Group items never become leaf rows, and items of archived projects are dropped entirely.
        IEnumerable<ScheduleItem> points = w.ScheduleItems.Where(i =>
            i.Type != ItemType.Group
            && !projects[i.ProjectId].IsArchived);
        var f = view.Filters;
        // An empty target list or empty filter string means no restriction; the last condition
        // keeps items overlapping the display window, with both ends inclusive.
        var items = Sort(points.Where(i =>
            (view.TargetProjects.Count == 0 || view.TargetProjects.Contains(i.ProjectId))
            && (view.TargetMembers.Count == 0 || i.AssigneeIds.Any(view.TargetMembers.Contains))
            && (f.Search.Length == 0 || (i.Name + " " + i.Memo + " " + string.Join(" ", i.Tags)).Contains(f.Search, StringComparison.OrdinalIgnoreCase))
            && (f.Category.Length == 0 || i.Category.Contains(f.Category, StringComparison.OrdinalIgnoreCase))
            && (f.Tag.Length == 0 || i.Tags.Any(t => t.Contains(f.Tag, StringComparison.OrdinalIgnoreCase)))
            && (f.Department.Length == 0 || i.Department == f.Department)
            && (f.IssueCategory.Length == 0 || i.IssueCategory == f.IssueCategory)
            && (f.Status is null || i.Status == f.Status)
            && (!f.ImportantOnly || i.IsImportant)
            && (!f.MilestoneOnly || i.Type == ItemType.Milestone)
            && (!f.ReportOnly || i.IsReportVisible)
            && (!f.ExternalOnly || i.IsExternalVisible)
            && (!f.LateOnly || IsLate(i, today))
            && (view.ShowMilestone || i.Type != ItemType.Milestone)
            && i.EndDate >= view.DisplayStart && i.StartDate <= view.DisplayEnd), view.Sort).ToList();
        var result = new List<ScheduleRow>();
        // The key is passed in because one item can be emitted under several group paths.
        ScheduleRow Node(ScheduleItem i, int depth, string key)
            => new(key, i.Name, i, projects[i.ProjectId].Name,
                string.Join("、", i.AssigneeIds.Select(id => members[id].Name)),
                depth, false, projects[i.ProjectId].Color,
                i.StartDate, i.EndDate, i.Progress);
        // The row spans the earliest start to the latest end and shows mean progress truncated to
        // int; an empty bucket adds no row, which also keeps Min and Average off an empty list.
        void AddGroup(string key, string name, List<ScheduleItem> rows, int depth, string color)
        {
            if (rows.Count == 0) return;
            result.Add(new ScheduleRow(key, name, null, "", "", depth, true, color,
                rows.Min(i => i.StartDate), rows.Max(i => i.EndDate), (int)rows.Average(i => i.Progress)));
        }

        IEnumerable<(string Key, string Name, string Color, ScheduleItem Item)> Axes(ScheduleItem i, GroupAxis axis)
        {
            switch (axis)
            {
                case GroupAxis.Project:
                    yield return (i.ProjectId.ToString(), projects[i.ProjectId].Name, projects[i.ProjectId].Color, i);
                    break;
                // An item with several assignees yields one entry per member and is listed under
                // each; assignees outside a non-empty target list are skipped.
                case GroupAxis.Member:
                    if (i.AssigneeIds.Count == 0)
                        yield return ("unassigned", "未割り当て", "#92998A", i);
                    foreach (var id in i.AssigneeIds.Where(id => view.TargetMembers.Count == 0 || view.TargetMembers.Contains(id)))
                        yield return (id.ToString(), members[id].Name, members[id].Color, i);
                    break;
                case GroupAxis.Category:
                    yield return (i.Category, string.IsNullOrWhiteSpace(i.Category) ? "未分類" : i.Category, "#789179", i);
                    break;
                case GroupAxis.IssueCategory:
                    yield return (i.IssueCategory, string.IsNullOrWhiteSpace(i.IssueCategory) ? "課題なし" : i.IssueCategory, "#789179", i);
                    break;
                case GroupAxis.Department:
                    yield return (i.Department, string.IsNullOrWhiteSpace(i.Department) ? "部署未設定" : i.Department, "#789179", i);
                    break;
                case GroupAxis.Team:
                    yield return (i.Team, string.IsNullOrWhiteSpace(i.Team) ? "チーム未設定" : i.Team, "#7299BC", i);
                    break;
                default:
                    yield return ("all", "全体俯瞰", "#357C80", i);
                    break;
            }
        }
        // With no grouping, the project hierarchy drives layout: a project summary row at depth 0,
        // then its tree from depth 1.
        if (view.GroupBy1 == GroupAxis.None && view.GroupBy2 == GroupAxis.None)
        {
            foreach (var p in w.Projects.Where(p => !p.IsArchived).OrderBy(p => p.SortOrder))
            {
                var inProject = items.Where(i => i.ProjectId == p.Id).ToList();
                AddGroup(p.Id.ToString(), p.Name, inProject, 0, p.Color);
                // Walks the unfiltered tree so group items are reached, emits only leaves that
                // passed the filter, and skips groups with no surviving descendant.
                void Walk(Guid? parent, int depth)
                {
                    foreach (var i in Sort(w.ScheduleItems.Where(i => i.ProjectId == p.Id && i.ParentId == parent), view.Sort))
                    {
                        if (i.Type == ItemType.Group)
                        {
                            var descendants = DescendantIds(w, i.Id);
                            var group = inProject.Where(x => descendants.Contains(x.Id)).ToList();
                            if (group.Count == 0) continue;
                            if (depth < view.HierarchyDepth)
                                AddGroup(i.Id.ToString(), i.Name, group, depth, p.Color);
                            // Depth is clamped: with HierarchyDepth 2, a top group gets a row at
                            // depth 1, its child group gets none (2 is not below 2), and
                            // everything deeper lists at depth 2.
                            Walk(i.Id, Math.Min(depth + 1, view.HierarchyDepth));
                        }
                        else if (inProject.Contains(i))
                            result.Add(Node(i, depth, i.Id.ToString()));
                    }
                }
                Walk(null, 1);
            }
            return result;
        }
        // Buckets follow the order in which their key first occurs in the sorted items.
        foreach (var level1 in items.SelectMany(i => Axes(i, view.GroupBy1)).GroupBy(x => x.Key))
        {
            var rows = level1.Select(x => x.Item).ToList();
            var name = level1.First().Name;
            var color = level1.First().Color;
            // Member headers append the item count and workload; over 100% they get a warning mark
            // and colour.
            if (view.GroupBy1 == GroupAxis.Member)
            {
                var load = Workload(rows, view.DisplayStart, view.DisplayEnd);
                name += $"   {rows.Count}件 · 簡易稼働 {load:0}%";
                if (load > 100) { name += " ⚠"; color = "#C9786D"; }
            }
            AddGroup(level1.Key, name, rows, 0, color);
            if (view.GroupBy2 != GroupAxis.None)
            {
                foreach (var level2 in rows.SelectMany(i => Axes(i, view.GroupBy2)).GroupBy(x => x.Key))
                {
                    AddGroup(level1.Key + "/" + level2.Key, level2.First().Name,
                        level2.Select(x => x.Item).ToList(), 1, level2.First().Color);
                    foreach (var i in level2.Select(x => x.Item))
                        result.Add(Node(i, 2, $"{level1.Key}/{level2.Key}/{i.Id}"));
                }
                // With two levels, items are listed only under level-2 buckets, so the depth-1
                // listing is skipped.
                continue;
            }
            foreach (var i in rows)
                result.Add(Node(i, 1, level1.Key + "/" + i.Id));
        }
        return result;
    }
    /// <summary>
    /// Only date parts are compared, so an item due today is not late; Complete status or progress
    /// 100 clears it.
    /// </summary>
    public static bool IsLate(ScheduleItem i, DateTime today)
        => i.Type != ItemType.Group && i.EndDate.Date < today.Date && i.Progress < 100 && i.Status != ItemStatus.Complete;
    public static double Workload(IEnumerable<ScheduleItem> items, DateTime start, DateTime end)
    {
        var days = Math.Max(1, (end.Date - start.Date).Days + 1);
        // Sums each open task's inclusive overlap in days as a share of the window: for a window
        // from the 1st to the 10th (10 days), a task from the 3rd to the 7th at midnight gives 4+1
        // = 5 days, or 50%.
        return items.Where(i => i.Type == ItemType.Task && i.Status != ItemStatus.Complete)
            .Sum(i => Math.Max(0d, (Math.Min(i.EndDate.Ticks, end.Ticks) - Math.Max(i.StartDate.Ticks, start.Ticks)) / (double)TimeSpan.TicksPerDay + 1d)) / days * 100;
    }
    public static HashSet<Guid> DescendantIds(Workspace w, Guid id)
    {
        var set = new HashSet<Guid> { id };
        bool changed;
        // Passes repeat until one adds nothing, so children are found in any list order; the set
        // includes id itself and only grows, so the loop ends.
        do
        {
            changed = false;
            foreach (var item in w.ScheduleItems)
                if (item.ParentId is { } parent && set.Contains(parent))
                    changed |= set.Add(item.Id);
        } while (changed);
        return set;
    }
    /// <summary>
    /// Any other sort name falls back to SortOrder; OrderBy is stable, so ties keep their list
    /// order.
    /// </summary>
    private static IEnumerable<ScheduleItem> Sort(IEnumerable<ScheduleItem> items, string sort) => sort switch
    {
        "開始日順" => items.OrderBy(i => i.StartDate).ThenBy(i => i.SortOrder),
        "名前順" => items.OrderBy(i => i.Name),
        _ => items.OrderBy(i => i.SortOrder)
    };
}
