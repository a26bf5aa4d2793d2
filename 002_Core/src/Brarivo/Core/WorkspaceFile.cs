/*
 * Reads, writes and checks workspace files stored as indented JSON. Read first checks the size and
 * the required top-level keys, then deserializes and calls Validate. Write validates, writes to a
 * temporary file and swaps it in. Validate throws InvalidDataException at the first rule broken,
 * covering IDs, references, hierarchies, dates, names, colors and settings, and it validates each
 * snapshot as a workspace of its own.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Serialization;

namespace Brarivo.Core;

public static class WorkspaceFile
{
    /// <summary>
    /// Enums are stored as their names, and property names match regardless of case.
    /// </summary>
    public static readonly JsonSerializerOptions Options=new(){WriteIndented=true,PropertyNameCaseInsensitive=true,Converters={new JsonStringEnumConverter()},MaxDepth=128};
    public static string Serialize<T>(T value)=>JsonSerializer.Serialize(value,Options);
    /// <summary>
    /// A deep copy made by a JSON round trip, so only serialized members survive.
    /// </summary>
    public static T Clone<T>(T value)=>JsonSerializer.Deserialize<T>(Serialize(value),Options)!;
    /// <summary>
    /// The 30 MB limit is checked from the file length before any text is read.
    /// </summary>
    public static Workspace Read(string path){var info=new FileInfo(path);if(info.Length>31_457_280)throw new InvalidDataException("ファイルが大きすぎます（上限30MB）。");
        var text=File.ReadAllText(path);
        using var document=JsonDocument.Parse(text);
        // The required keys are matched without regard to case, so JSON that lacks them fails here
        // instead of deserializing into default values.
        if(document.RootElement.ValueKind!=JsonValueKind.Object||new[]{"id","name","projects","scheduleItems","members","settings","formatVersion"}.Any(key=>!document.RootElement.EnumerateObject().Any(p=>p.Name.Equals(key,StringComparison.OrdinalIgnoreCase))))throw new InvalidDataException("Planvyのワークスペース形式ではありません。必須データが不足しています。");
        var w=JsonSerializer.Deserialize<Workspace>(text,Options)??throw new InvalidDataException("ワークスペースが空です。");Validate(w);return w;
    }
    public static void Write(string path,Workspace workspace)
    {
        Validate(workspace);var full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        var temp=full+".tmp";
        // The size is checked after serializing but before the swap, so an oversized result never
        // replaces the existing file; Flush(true) pushes the data to disk first.
        try{using(var stream=new FileStream(temp,FileMode.Create,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(stream,workspace,Options);if(stream.Length>31_457_280)throw new InvalidDataException("Snapshotを含むファイルが上限30MBを超えています。不要なSnapshotを整理してから保存してください。");stream.Flush(true);}
            // An existing file is replaced and its previous content kept as a .bak file.
            if(File.Exists(full))File.Replace(temp,full,full+".bak");else File.Move(temp,full);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    public static void Validate(Workspace w)
    {
        if(w.FormatVersion!=1)throw new InvalidDataException("未対応のファイル形式です。新しいPlanvyで開いてください。");
        if(w.Id==Guid.Empty)throw new InvalidDataException("ワークスペースIDが空です。");
        if(string.IsNullOrWhiteSpace(w.Name))throw new InvalidDataException("ワークスペース名を入力してください。");
        if(w.Projects==null||w.ScheduleItems==null||w.Members==null||w.ViewTemplates==null||w.StylePresets==null||w.ReportTemplates==null||w.Snapshots==null||w.Settings?.ActiveView==null)throw new InvalidDataException("必須データが不足しています。");
        var ids=w.Projects.Select(p=>p.Id).Concat(w.ScheduleItems.Select(i=>i.Id)).Concat(w.Members.Select(m=>m.Id)).ToList();
        // Projects, items and members share one pool of IDs, and it is checked before ToDictionary
        // so that duplicates give this message instead of a dictionary exception.
        if(ids.Any(i=>i==Guid.Empty)||ids.Distinct().Count()!=ids.Count)throw new InvalidDataException("IDが空または重複しています。");
        var projects=w.Projects.ToDictionary(p=>p.Id);
        var items=w.ScheduleItems.ToDictionary(i=>i.Id);
        var members=w.Members.Select(m=>m.Id).ToHashSet();
        foreach(var m in w.Members){CheckName(m.Name);CheckColor(m.Color);}
        if(w.Members.Select(m=>m.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()!=w.Members.Count)throw new InvalidDataException("メンバー名が重複しています。");
        foreach(var preset in w.StylePresets)StyleEngine.Validate(preset);
        if(w.TimelineProfiles==null)throw new InvalidDataException("時間軸プロファイルが不正です。");
        // Checks a pagination policy's own rules and that any profile it names exists in this
        // workspace.
        void checkPolicy(PaginationPolicy p){PaginationPolicy.Validate(p);if(p.TimelineProfileId is{} id&&w.TimelineProfiles.All(x=>x.Id!=id))throw new InvalidDataException("出力の時間軸プロファイルがありません。");}
        foreach(var template in w.ReportTemplates){StyleEngine.Validate(template);
            checkPolicy(template.PaginationPolicy);}
        foreach(var profile in w.TimelineProfiles)TimelineProfileService.Validate(profile);
        // Profiles, presets, report templates, view templates and snapshots share a second pool
        // that must be non-empty and unique.
        var templateIds=w.TimelineProfiles.Select(p=>p.Id).Concat(w.StylePresets.Select(s=>s.Id)).Concat(w.ReportTemplates.Select(r=>r.Id)).Concat(w.ViewTemplates.Select(v=>v.Id)).Concat(w.Snapshots.Select(s=>s.Id)).ToList();
        if(templateIds.Any(id=>id==Guid.Empty)||templateIds.Distinct().Count()!=templateIds.Count)throw new InvalidDataException("テンプレート・SnapshotのIDが不正です。");
        if(w.BaselineSnapshotId is {} baseline&&w.Snapshots.All(s=>s.Id!=baseline))throw new InvalidDataException("BaselineのSnapshotがありません。");
        foreach(var s in w.Snapshots){CheckName(s.Name);
            if(s.Projects==null||s.ScheduleData==null||s.Members==null)throw new InvalidDataException("Snapshotの保存データが不足しています。");
            // Each snapshot is rebuilt as a full workspace by ComparisonEngine.At and validated
            // with its snapshots and baseline cleared, so the recursion goes only one level deep.
            var materialized=ComparisonEngine.At(w,s.Id);materialized.Snapshots=[];materialized.BaselineSnapshotId=null;Validate(materialized);
        }
        foreach(var p in w.Projects)
        {CheckName(p.Name);CheckDates(p.StartDate,p.EndDate);CheckColor(p.Color);
            var cursor=p.Id;var path=new HashSet<Guid>{cursor};
            // Walks the parent chain: path.Add fails on a cycle such as A to B to A, and
            // TryGetValue fails on a missing parent.
            while(projects[cursor].ParentId is {} parent){if(!path.Add(parent)||!projects.TryGetValue(parent,out _))throw new InvalidDataException("プロジェクト階層が不正です。");cursor=parent;}
        }
        foreach(var i in w.ScheduleItems)
        {CheckName(i.Name);CheckDates(i.StartDate,i.EndDate);
            if(!Enum.IsDefined(i.Type)||!Enum.IsDefined(i.Status)||i.Progress is<0 or>100)throw new InvalidDataException("種別・状態・進捗が不正です。進捗は0〜100で入力してください。");
            // Milestones, events and manufacturing starts are single-day marks, so their start and
            // end must fall on the same date.
            if(i.Type is ItemType.Milestone or ItemType.Event or ItemType.ManufacturingStart&&i.StartDate.Date!=i.EndDate.Date)throw new InvalidDataException("単日記号の開始日と終了日は同じ日にしてください。");
            if(!projects.ContainsKey(i.ProjectId))throw new InvalidDataException("所属プロジェクトが見つかりません。");
            if(i.AssigneeIds==null||i.Tags==null||i.PredecessorIds==null||i.CustomFields==null||i.AssigneeIds.Any(m=>!members.Contains(m)))throw new InvalidDataException("担当者や属性が不正です。");
            if(i.CustomFields.Any(entry=>string.IsNullOrWhiteSpace(entry.Key)||entry.Key.Length>80||entry.Value==null||entry.Value.Length>1000)||i.CustomFields.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=i.CustomFields.Count)throw new InvalidDataException("カスタム項目の名前・値が不正です。");
            var cursor=i.Id;var path=new HashSet<Guid>{cursor};
            // Besides cycles and missing parents, every ancestor must be a Group in the same
            // project as the item.
            while(items[cursor].ParentId is {} parent){if(!path.Add(parent)||!items.TryGetValue(parent,out var parentItem)||parentItem.ProjectId!=i.ProjectId||parentItem.Type!=ItemType.Group)throw new InvalidDataException("タスク階層が不正です。親は同一プロジェクトのグループにしてください。");cursor=parent;}
            if(i.PredecessorIds.Any(p=>p==i.Id||!items.ContainsKey(p)))throw new InvalidDataException("前後関係が不正です。");
        }
        // The active view is held to the same rules as the saved view templates.
        foreach(var v in w.ViewTemplates.Append(w.Settings.ActiveView))
        {
            CheckName(v.Name);CheckDates(v.DisplayStart,v.DisplayEnd);
            if(v.TimelineProfileId is {} profileId&&w.TimelineProfiles.All(p=>p.Id!=profileId))throw new InvalidDataException("表示の時間軸プロファイルがありません。");
            var policy=v.PaginationPolicy;if(policy!=null)checkPolicy(policy);
            if(v.Filters==null||v.TargetProjects==null||v.TargetMembers==null||v.VisibleColumns==null||!Enum.IsDefined(v.TimeScale)||!Enum.IsDefined(v.GroupBy1)||!Enum.IsDefined(v.GroupBy2))throw new InvalidDataException("表示設定が不正です。");
        }
        if(w.Settings.AutosaveSeconds is<15 or>600)throw new InvalidDataException("自動保存間隔は15〜600秒で指定してください。");
    }
    public static void CheckName(string name){if(string.IsNullOrWhiteSpace(name)||name.Length>200)throw new InvalidDataException("名前は1〜200文字で入力してください。");}
    /// <summary>
    /// Both years must fall between 1900 and 2200, and an end equal to the start is allowed.
    /// </summary>
    public static void CheckDates(DateTime start,DateTime end){if(start.Year<1900||end.Year>2200||end<start)throw new InvalidDataException("日付は1900〜2200年、終了日は開始日以降にしてください。");}
    /// <summary>
    /// Accepts only # followed by 6 or 8 hexadecimal digits.
    /// </summary>
    public static void CheckColor(string color){if(color==null||!Regex.IsMatch(color,"^#(?:[0-9a-fA-F]{6}|[0-9a-fA-F]{8})$"))throw new InvalidDataException("色は #RRGGBB または #AARRGGBB で指定してください。");}
}
