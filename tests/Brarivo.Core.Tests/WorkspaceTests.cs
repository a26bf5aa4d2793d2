/*
 * Covers the shared sample fixture and the workspace model. The tests check view rows built by
 * ViewEngine and the workload percentages. They also check filters, file round trips with unknown
 * JSON kept, and validation failures. Snapshot diffs through ComparisonEngine and per-member
 * resource summaries are tested too.
 */
using System.Text.Json;
using Brarivo.Core;

namespace Brarivo.Core.Tests;

static class Sample
{
    /// <summary>
    /// All test classes use this fixed day, so sample dates, late items and workloads stay the same
    /// between runs.
    /// </summary>
    public static readonly DateTime Today = new(2026, 6, 15);
    public static Workspace Create() => SampleData.Create(Today);
    /// <summary>
    /// Heading rows have no Item and are dropped, leaving only the schedule items in view order.
    /// </summary>
    public static List<ScheduleItem> Items(Workspace w, ViewTemplate v) => ViewEngine.Build(w, v, Today).Where(r => r.Item != null).Select(r => r.Item!).ToList();
    /// <summary>
    /// Each call creates a new uniquely named temp folder, so tests never share files.
    /// </summary>
    public static string TempDir() => Directory.CreateTempSubdirectory("brarivo-").FullName;
}

public class WorkspaceTests
{
    [Fact]
    public void SampleDataPassesValidation()
    {
        var w = SampleData.Create(new DateTime(2026, 6, 15));
        WorkspaceFile.Validate(w);
        Assert.Equal(3, w.Projects.Count);
    }

    [Fact]
    public void ViewByProjectHeadsEachProjectWithItsItems()
    {
        var w = Sample.Create(); var rows = ViewEngine.Build(w, w.ViewTemplates[0], Sample.Today);
        // Headings follow project order. Each non-group item gets one row whose Key starts with
        // its project id and "/".
        Assert.Equal(w.Projects.Select(p => p.Name), rows.Where(r => r.IsHeading).Select(r => r.Label));
        Assert.Equal(w.ScheduleItems.Count(i => i.Type != ItemType.Group), rows.Count(r => !r.IsHeading));
        Assert.All(rows.Where(r => !r.IsHeading), r => Assert.StartsWith(r.Item!.ProjectId + "/", r.Key));
    }

    [Fact]
    public void ViewByMemberHeadsShowCountAndWorkload()
    {
        var w = Sample.Create(); var v = w.ViewTemplates[2]; var rows = ViewEngine.Build(w, v, Sample.Today);
        // At least one member heading goes over 100%. It then ends with the warning mark and uses
        // the warning colour.
        Assert.Contains(rows, r => r.IsHeading && r.Label.EndsWith(" ⚠") && r.Color == "#C9786D");
        foreach (var head in rows.Where(r => r.IsHeading))
        {
            // A heading's rows are those whose Key starts with the heading Key followed by "/".
            var mine = rows.Where(r => r.Key.StartsWith(head.Key + "/")).Select(r => r.Item!).ToList();
            var load = ViewEngine.Workload(mine, v.DisplayStart, v.DisplayEnd);
            Assert.Contains($"{mine.Count}件 · 簡易稼働 {load:0}%", head.Label);
            Assert.Equal(load > 100, head.Label.EndsWith(" ⚠"));
        }
    }

    [Fact]
    public void WorkloadCountsOpenTaskDaysInsideTheRange()
    {
        // The range is 1–10 Jan, and every item spans past both ends. The two open tasks count
        // 100% each, the completed task and the milestone count nothing, so the total is 200.
        var s = new DateTime(2026, 1, 1); var e = s.AddDays(9);
        ScheduleItem Item(ItemType t, ItemStatus st = ItemStatus.NotStarted) => new() { Type = t, Status = st, StartDate = s.AddDays(-5), EndDate = e.AddDays(5) };
        Assert.Equal(200, ViewEngine.Workload([Item(ItemType.Task), Item(ItemType.Task), Item(ItemType.Task, ItemStatus.Complete), Item(ItemType.Milestone)], s, e), 6);
    }

    [Theory]
    [InlineData("milestone")]
    [InlineData("important")]
    [InlineData("member")]
    [InlineData("search")]
    [InlineData("late")]
    public void FiltersKeepExactlyTheMatchingItems(string filter)
    {
        // Each case pairs a view setting with the predicate it should match. NotEmpty stops an
        // empty result from passing by default, and the comparison ignores order.
        var w = Sample.Create(); var v = WorkspaceFile.Clone(w.ViewTemplates[0]); var m = w.Members[2].Id;
        (Action<ViewTemplate> set, Func<ScheduleItem, bool> match) c = filter switch
        {
            "milestone" => (x => x.Filters.MilestoneOnly = true, i => i.Type == ItemType.Milestone),
            "important" => (x => x.Filters.ImportantOnly = true, i => i.IsImportant),
            "member" => (x => x.TargetMembers = [m], i => i.AssigneeIds.Contains(m)),
            "search" => (x => x.Filters.Search = "レビュー", i => i.Name.Contains("レビュー")),
            _ => (x => x.Filters.LateOnly = true, i => ViewEngine.IsLate(i, Sample.Today))
        };
        c.set(v);
        var expected = w.ScheduleItems.Where(i => i.Type != ItemType.Group && c.match(i)).Select(i => i.Id).ToList();
        Assert.NotEmpty(expected);
        Assert.Equal(expected.Order(), Sample.Items(w, v).Select(i => i.Id).Order());
    }

    [Fact]
    public void WriteThenReadKeepsExtraData()
    {
        var w = Sample.Create(); var path = Path.Combine(Sample.TempDir(), "a.brarivo");
        // Unknown JSON on the workspace and on an item must survive a write and a read. Clone
        // detaches each element from its parsed document.
        w.Extra["future"] = JsonDocument.Parse("{\"k\":1}").RootElement.Clone();
        w.ScheduleItems[0].Extra["x"] = JsonDocument.Parse("[1,2]").RootElement.Clone();
        WorkspaceFile.Write(path, w);
        var back = WorkspaceFile.Read(path);
        Assert.Equal(1, back.Extra["future"].GetProperty("k").GetInt32());
        Assert.Equal(2, back.ScheduleItems[0].Extra["x"].GetArrayLength());
        // Serialising both sides and comparing them confirms that nothing else changed on the
        // round trip.
        Assert.Equal(WorkspaceFile.Serialize(w), WorkspaceFile.Serialize(back));
    }

    [Theory]
    [InlineData("[]")]
    [InlineData("{\"id\":\"00000000-0000-0000-0000-000000000001\",\"name\":\"x\",\"projects\":[]}")]
    public void ReadRefusesAFileThatIsNotAWorkspace(string text)
    {
        // A top-level array and an object with an empty project list are both refused.
        var path = Path.Combine(Sample.TempDir(), "x.brarivo"); File.WriteAllText(path, text);
        Assert.Throws<InvalidDataException>(() => WorkspaceFile.Read(path));
    }

    [Theory]
    [InlineData("shared id")]
    [InlineData("progress")]
    [InlineData("milestone span")]
    [InlineData("parent not a group")]
    [InlineData("unknown assignee")]
    public void ValidateRefusesBrokenData(string fault)
    {
        var w = Sample.Create(); var tasks = w.ScheduleItems.Where(i => i.Type == ItemType.Task).ToList();
        switch (fault)
        {
            // Each case breaks one rule: an id shared with a project, progress 101, a milestone
            // spanning a day, a task used as a parent, or an unknown assignee.
            case "shared id": tasks[0].Id = w.Projects[0].Id; break;
            case "progress": tasks[0].Progress = 101; break;
            case "milestone span": w.ScheduleItems.First(i => i.Type == ItemType.Milestone).EndDate += TimeSpan.FromDays(1); break;
            case "parent not a group": tasks[1].ParentId = tasks[0].Id; break;
            default: tasks[0].AssigneeIds.Add(Guid.NewGuid()); break;
        }
        Assert.Throws<InvalidDataException>(() => WorkspaceFile.Validate(w));
    }

    [Fact]
    public void SnapshotDiffReportsChangesSinceCapture()
    {
        // The custom field is set before the capture, so the diff can report its change. The
        // surrounding spaces in the snapshot name are trimmed.
        var w = Sample.Create(); var t = w.ScheduleItems.First(i => i.Type == ItemType.Task); t.CustomFields["顧客"] = "A社";
        var s = ComparisonEngine.Capture(w, " 基準 ", "me", ""); w.Snapshots.Add(s);
        t.EndDate = t.EndDate.AddDays(3); t.Name = "改名"; t.ChangeReason = "遅延"; t.CustomFields["顧客"] = "B社";
        var removed = w.ScheduleItems[^1]; w.ScheduleItems.Remove(removed);
        var diff = ComparisonEngine.Diff(ComparisonEngine.At(w, s.Id), w);
        Assert.Equal("基準", s.Name);
        // The task yields five changes in this order. The end moved 3 days shows as "+3日", with
        // the new date as yyyy/MM/dd and the change reason attached.
        Assert.Equal(["終了変更", "期間変更", "名称", "変更理由", "カスタム項目"], diff.Where(d => d.ItemId == t.Id).Select(d => d.Change));
        Assert.Contains(diff, d => d.Change == "カスタム項目" && d.Old == "顧客=A社" && d.New == "顧客=B社");
        Assert.Contains(diff, d => d.Change == "終了変更" && d.Delta == "+3日" && d.New == t.EndDate.ToString("yyyy/MM/dd") && d.Reason == "遅延");
        // The removed last item appears as a single delete row. At with null gives the current
        // state, and an unknown snapshot id throws.
        Assert.Equal("削除", Assert.Single(diff, d => d.ItemId != t.Id).Change);
        Assert.Equal(WorkspaceFile.Serialize(w), WorkspaceFile.Serialize(ComparisonEngine.At(w, null)));
        Assert.Throws<InvalidDataException>(() => ComparisonEngine.At(w, Guid.NewGuid()));
    }

    [Fact]
    public void ResourcesSummariseEachTargetMembersItems()
    {
        var w = Sample.Create(); var v = w.ViewTemplates[3]; var m = w.Members[0];
        // View 3 targets a single member. Its one row must match that member's item count,
        // distinct projects, important items and workload.
        var r = Assert.Single(ComparisonEngine.Resources(w, v, Sample.Today));
        var mine = w.ScheduleItems.Where(i => i.Type != ItemType.Group && i.AssigneeIds.Contains(m.Id)).ToList();
        Assert.Equal((m.Name, mine.Count, mine.Select(i => i.ProjectId).Distinct().Count(), mine.Count(i => i.IsImportant)), (r.Member, r.Tasks, r.Projects, r.Important));
        Assert.Equal(ViewEngine.Workload(mine, v.DisplayStart, v.DisplayEnd), r.Workload, 6);
    }
}
