/*
 * Lets a workspace be compared against one of its own snapshots and summarizes each member's load
 * within a view. Capture stores copies of the projects, schedule items and members. At rebuilds a
 * workspace from such a snapshot. Diff then takes two workspaces, typically At(w,id) and the live
 * one, matches schedule items by Id and emits one ScheduleDiff row per changed aspect, using
 * Display to turn ids into names. Projects are compared separately afterwards.
 */
namespace Brarivo.Core;
public static class ComparisonEngine{
/// <summary>
/// CheckName runs on the untrimmed name, but the stored name is trimmed.
/// </summary>
public static Snapshot Capture(Workspace w,string name,string author,string memo){WorkspaceFile.CheckName(name);return new(){Name=name.Trim(),CreatedBy=author,Memo=memo,Projects=WorkspaceFile.Clone(w.Projects),ScheduleData=WorkspaceFile.Clone(w.ScheduleItems),Members=WorkspaceFile.Clone(w.Members)};}
/// <summary>
/// A null or Guid.Empty id means "now" and returns a plain clone. A missing snapshot throws, and
/// SingleOrDefault also throws if two snapshots share the Id. Only projects, schedule items and
/// members come from the snapshot; everything else comes from the current workspace.
/// </summary>
public static Workspace At(Workspace w,Guid?snapshotId)
{if(snapshotId is null||snapshotId==Guid.Empty)return WorkspaceFile.Clone(w);var s=w.Snapshots.SingleOrDefault(s=>s.Id==snapshotId)??throw new InvalidDataException("比較対象のSnapshotが削除されています。");var result=WorkspaceFile.Clone(w);result.Projects=WorkspaceFile.Clone(s.Projects);result.ScheduleItems=WorkspaceFile.Clone(s.ScheduleData);result.Members=WorkspaceFile.Clone(s.Members);
 // 過去時点の値を読めるよう、削除済み担当者は履歴上の参照先として保存する。
 foreach(var id in result.ScheduleItems.SelectMany(i=>i.AssigneeIds).Distinct().Where(id=>result.Members.All(m=>m.Id!=id)).ToList())result.Members.Add(WorkspaceFile.Clone(w.Members.FirstOrDefault(m=>m.Id==id)??new(){Id=id,Name="過去の担当者 "+id.ToString()[..8]}));return result;}
/// <summary>
/// ToDictionary throws if either side has duplicate item Ids. An Id only in current yields "新規",
/// one only in old yields "削除", and any other Id yields field-level rows.
/// </summary>
public static List<ScheduleDiff> Diff(Workspace old,Workspace current)
{var result=new List<ScheduleDiff>();var before=old.ScheduleItems.ToDictionary(i=>i.Id);var after=current.ScheduleItems.ToDictionary(i=>i.Id);
 // Ids are sorted first, so reordering assignees alone renders the same text. An id with no
 // matching member falls back to its Guid text.
 string MemberNames(Workspace workspace,IEnumerable<Guid>ids)=>string.Join("、",ids.Order().Select(memberId=>workspace.Members.FirstOrDefault(m=>m.Id==memberId)?.Name??memberId.ToString()));
 // Format sections give 3 as "+3日", -2 as "-2日" and 0 as "0日".
 string Days(double days)=>$"{days:+0;-0;0}日";
 foreach(var id in before.Keys.Union(after.Keys))
 {var b=before.GetValueOrDefault(id);var a=after.GetValueOrDefault(id);if(b is null||a is null){var item=a??b!;result.Add(new(id,item.Name,b is null?"新規":"削除",b?.Name??"—",a?.Name??"—","",a?.ChangeReason??""));continue;}
 // A row is added only when the rendered texts differ, and it carries the current item's name and
 // change reason.
 void Add(string label,string x,string y,string delta=""){if(x!=y)result.Add(new(id,a!.Name,label,x,y,delta,a.ChangeReason));}
 // Duration counts both ends, so a start of 1/10 and an end of 1/12 is "3日". When the id sets
 // differ but names render the same, the suffix forces a row.
 Add("開始変更",b.StartDate.ToString("yyyy/MM/dd"),a.StartDate.ToString("yyyy/MM/dd"),Days((a.StartDate-b.StartDate).TotalDays));Add("終了変更",b.EndDate.ToString("yyyy/MM/dd"),a.EndDate.ToString("yyyy/MM/dd"),Days((a.EndDate-b.EndDate).TotalDays));Add("期間変更",$"{(b.EndDate-b.StartDate).Days+1}日",$"{(a.EndDate-a.StartDate).Days+1}日",Days(((a.EndDate-a.StartDate)-(b.EndDate-b.StartDate)).TotalDays));var beforeMembers=MemberNames(old,b.AssigneeIds);var afterMembers=MemberNames(current,a.AssigneeIds);if(!b.AssigneeIds.Order().SequenceEqual(a.AssigneeIds.Order())&&beforeMembers==afterMembers)afterMembers+="（担当ID変更）";Add("担当変更",beforeMembers,afterMembers);
 // Properties handled above and timestamps are skipped. Others are compared by serialized value,
 // which also catches changes inside collections. If only the ids behind the displayed names
 // changed, a suffix marks the row, and unlisted properties keep their own name as the label.
 foreach(var property in typeof(ScheduleItem).GetProperties().Where(p=>p.Name is not("Id" or "StartDate" or "EndDate" or "AssigneeIds" or "CreatedAt" or "UpdatedAt")))
 {if(WorkspaceFile.Serialize(property.GetValue(b))==WorkspaceFile.Serialize(property.GetValue(a)))continue;var x=Display(old,b,property);var y=Display(current,a,property);if(x==y)y+="（ID変更）";Add(property.Name switch{"Name"=>"名称","Memo"=>"メモ","Team"=>"チーム","Tags"=>"タグ","Type"=>"種別","ParentId"=>"親グループ","ProjectId"=>"所属","Progress"=>"進捗","Category"=>"分類","SortOrder"=>"並び順","Priority"=>"優先度","IssueCategory"=>"課題","Status"=>"状態","Department"=>"部署","Process"=>"工程","StylePresetId"=>"スタイル","ChangeReason"=>"変更理由","IsImportant"=>"重要","IsReportVisible"=>"報告対象","IsExternalVisible"=>"外部公開","PredecessorIds"=>"前後関係","CustomFields"=>"カスタム項目",_=>property.Name},x,y);}
 }
 // プロジェクト自体の追加・変更・削除はスケジュールIDと別空間のため、個別に比較する。
 foreach(var p in current.Projects){var previous=old.Projects.FirstOrDefault(x=>x.Id==p.Id);if(previous is null)result.Add(new(p.Id,p.Name,"プロジェクト追加","—",p.Name,"",""));
 else if(WorkspaceFile.Serialize(previous)!=WorkspaceFile.Serialize(p))result.Add(new(p.Id,p.Name,"プロジェクト変更",WorkspaceFile.Serialize(previous),WorkspaceFile.Serialize(p),"",""));}
 // Deleted projects are those whose Id is absent from current.
 foreach(var p in old.Projects.Where(p=>current.Projects.All(x=>x.Id!=p.Id)))result.Add(new(p.Id,p.Name,"プロジェクト削除",p.Name,"—","",""));
 return result;}

 /// <summary>
 /// Ids are resolved in the given workspace, so each side shows its own names. Missing targets show
 /// "削除済み", a null ParentId shows "プロジェクト直下", and custom fields are sorted by ordinal key so their
 /// order does not matter.
 /// </summary>
 internal static string Display(Workspace w,ScheduleItem item,System.Reflection.PropertyInfo property)
 {return property.Name switch{
 "ProjectId"=>w.Projects.FirstOrDefault(p=>p.Id==item.ProjectId)?.Name??"削除済み",
 "ParentId"=>item.ParentId is Guid id?w.ScheduleItems.FirstOrDefault(i=>i.Id==id)?.Name??"削除済み":"プロジェクト直下",
 "PredecessorIds"=>string.Join("、",item.PredecessorIds.Select(id=>w.ScheduleItems.FirstOrDefault(i=>i.Id==id)?.Name??"削除済み")),
 "Tags"=>string.Join("、",item.Tags),
 "CustomFields"=>string.Join("、",item.CustomFields.OrderBy(f=>f.Key,StringComparer.Ordinal).Select(f=>$"{f.Key}={f.Value}")),
 _=>property.GetValue(item)?.ToString()??"—"};}
/// <summary>
/// Rows without an item are dropped, and an item appearing in several rows counts once. An empty
/// TargetMembers list means every member.
/// </summary>
public static List<ResourceSummary> Resources(Workspace w,ViewTemplate v,DateTime today)
{var items=ViewEngine.Build(w,v,today).Where(r=>r.Item is not null).Select(r=>r.Item!).DistinctBy(i=>i.Id).ToList();return w.Members.Where(m=>v.TargetMembers.Count==0||v.TargetMembers.Contains(m.Id)).Select(m=>{var mine=items.Where(i=>i.AssigneeIds.Contains(m.Id)).ToList();return new ResourceSummary(m.Id,m.Name,mine.Count,mine.Select(i=>i.ProjectId).Distinct().Count(),ViewEngine.Workload(mine,v.DisplayStart,v.DisplayEnd),mine.Count(i=>ViewEngine.IsLate(i,today)),mine.Count(i=>i.IsImportant));}).ToList();}
}
