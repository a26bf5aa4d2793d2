/*
 * Divides schedule rows into a fixed number of pages of near-equal size.
 */
namespace Brarivo.Core;
public static class ReportPaginator{
 /// <summary>
 /// Count is clamped to 1–100, and empty input yields that many empty pages. Groups start at each
 /// depth-0 heading, or one per row without keepGroups. The largest group is halved until groups
 /// reach the page count. Each page then takes groups while that moves it nearer an even share of
 /// the remaining rows, leaving at least one group for each later page.
 /// </summary>
 public static List<ScheduleRow[]> Split(List<ScheduleRow> rows,int count,bool keepGroups){count=Math.Clamp(count,1,100);if(rows.Count==0)return Enumerable.Range(0,count).Select(_=>Array.Empty<ScheduleRow>()).ToList();var groups=new List<List<ScheduleRow>>();foreach(var row in rows){if(groups.Count==0||!keepGroups||(row.IsHeading&&row.Depth==0))groups.Add(new());groups[^1].Add(row);}while(groups.Count<count&&groups.Any(g=>g.Count>1)){var i=groups.FindIndex(g=>g.Count==groups.Max(x=>x.Count));var g=groups[i];var take=(g.Count+1)/2;groups[i]=g.Take(take).ToList();groups.Insert(i+1,g.Skip(take).ToList());}var pages=new List<ScheduleRow[]>();int rowIndex=0;int remaining=rows.Count;for(int p=0;p<count;p++){var current=new List<ScheduleRow>();var target=(double)remaining/(count-p);while(rowIndex<groups.Count){var g=groups[rowIndex];bool mustAdd=(groups.Count-rowIndex)<(count-p);if(current.Count>0&&!mustAdd&&Math.Abs(current.Count-target)<=Math.Abs(current.Count+g.Count-target))break;current.AddRange(g);rowIndex++;if(groups.Count-rowIndex<=count-p-1)break;}remaining-=current.Count;pages.Add(current.ToArray());}return pages;}}
