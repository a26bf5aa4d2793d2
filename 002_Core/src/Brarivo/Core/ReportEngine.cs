/*
 * Turns a workspace, a view and a report template into a list of slides made of positioned shapes,
 * text and lines. Build first resolves the view and its rows against the chosen snapshot. It then
 * adds each section that the options switch on, as paged list blocks through AddSlide or as Gantt
 * blocks through AddTimelineBlock. Finally it stamps a footer and, where enabled, a legend on
 * every slide. The local helpers share the slides list, the page size and the resolved view.
 * MakeSlide appends to that list, so slides come out in the order the sections are added.
 */
namespace Brarivo.Core;
public static class ReportEngine{
    /// <summary>
    /// Each view gets cloned options whose title gains " / {view name}". Build throws when no
    /// section is selected, so the empty-result error here is only reached when views is empty.
    /// </summary>
    public static List<ReportSlide> BuildBatch(Workspace workspace,IEnumerable<ViewTemplate> views,ReportTemplate template,ReportOptions options){var slides=new List<ReportSlide>();foreach(var view in views){var childOptions=WorkspaceFile.Clone(options);childOptions.Title=$"{options.Title} / {view.Name}";slides.AddRange(Build(workspace,WorkspaceFile.Clone(view),template,childOptions));}if(slides.Count==0)throw new InvalidDataException("保存済みの表示テンプレートがありません。");return slides;}
    /// <summary>
    /// Returns "" when the trimmed text matches one of four default branding strings, compared
    /// case-insensitively. Any other input is returned as is, untrimmed, so the callers can drop
    /// that part from the header or footer.
    /// </summary>
    public static string WithoutDefaultBranding(string text)=>text.Trim().Equals("Brarivo",StringComparison.OrdinalIgnoreCase)||text.Trim().Equals("by ValreTia",StringComparison.OrdinalIgnoreCase)||text.Trim().Equals("ValreTia",StringComparison.OrdinalIgnoreCase)||text.Trim().Equals("Brarivo / ValreTia",StringComparison.OrdinalIgnoreCase)?"":text;
    public static List<ReportSlide> Build(Workspace workspace,ViewTemplate view,ReportTemplate template,ReportOptions options){
        StyleEngine.Validate(template);
        WorkspaceFile.CheckName(options.Title);
        // w is the workspace as of options.SnapshotId and supplies all report content. The
        // baseline below is resolved separately from the live workspace.
        var w=ComparisonEngine.At(workspace,options.SnapshotId);
        // The view is cloned so that forcing ImportantOnly does not alter the caller's template.
        var v=WorkspaceFile.Clone(view);if(options.ImportantOnly)v.Filters.ImportantOnly=true;
        v=TimelineProfileService.ResolveView(w,v,options.Date);
        var rows=ViewEngine.Build(w,v,options.Date);
        // An item reached by several rows is counted once in the statistics.
        var items=rows.Where(r=>r.Item!=null).Select(r=>r.Item!).DistinctBy(i=>i.Id).ToList();
        var baseline=workspace.BaselineSnapshotId==null?null:ComparisonEngine.At(workspace,workspace.BaselineSnapshotId);
        var slides=new List<ReportSlide>();
        // Sizes are in points: "4:3" gives 720×540, "A4横" gives 841.89×595.28, and any other value
        // gives 960×540.
        double width=template.SlideSize=="4:3"?720:template.SlideSize=="A4横"?841.89:960,height=template.SlideSize=="A4横"?595.28:540;
        if(options.Summary)AddSlide("全体サマリー",[$"対象: {items.Count}件 / {items.Select(i=>i.ProjectId).Distinct().Count()}プロジェクト",$"平均進捗: {(items.Count==0?0:items.Average(i=>i.Progress)):0}% / 完了: {items.Count(i=>i.Progress==100||i.Status==ItemStatus.Complete)}件",$"遅延: {items.Count(i=>ViewEngine.IsLate(i,options.Date))}件 / 重要: {items.Count(i=>i.IsImportant)}件",$"表示期間: {v.DisplayStart:yyyy/MM/dd} ～ {v.DisplayEnd:yyyy/MM/dd}"]);
        if(options.Schedule)AddTimelineBlock(rows,"日程");
        if(options.ProjectProgress)AddSlide("プロジェクト別進捗",items.GroupBy(i=>i.ProjectId).Select(g=>$"{w.Projects.Single(p=>p.Id==g.Key).Name} / {g.Count()}件 / 平均進捗 {g.Average(i=>i.Progress):0}% / 遅延 {g.Count(i=>ViewEngine.IsLate(i,options.Date))}件"));
        if(options.Milestones)AddTimelineBlock(rows.Where(r=>r.Item?.Type is ItemType.Milestone or ItemType.ManufacturingStart).ToList(),"主要マイルストーン");
        // The visible set unions the item ids from the current view and the baseline view. A
        // change to an item that is now filtered out or removed still appears if it was visible in
        // the baseline.
        if(options.Changes){if(baseline==null)throw new InvalidDataException("変更点の出力にはBaselineを指定してください。");var visible=items.Select(i=>i.Id).Concat(ViewEngine.Build(baseline,v,options.Date).Where(r=>r.Item!=null).Select(r=>r.Item!.Id)).ToHashSet();AddSlide("変更点",ComparisonEngine.Diff(baseline,w).Where(d=>visible.Contains(d.ItemId)).Select(d=>$"{d.Task} / {d.Change} / {d.Old} → {d.New} {d.Delta}\n理由: {d.Reason}"));}
        if(options.Risks)AddSlide("リスク・課題",items.Where(i=>ViewEngine.IsLate(i,options.Date)||i.IssueCategory.Length>0||i.Status==ItemStatus.OnHold).Select(i=>$"{i.Name} / {i.IssueCategory} / 終了 {i.EndDate:MM/dd} / 進捗 {i.Progress}%\n{i.Memo}"));
        if(options.Resources)AddSlide("担当者・簡易稼働",ComparisonEngine.Resources(w,v,options.Date).Select(r=>$"{r.Member} / {r.Tasks}件・{r.Projects}プロジェクト / 簡易稼働 {r.Workload:0}%{(r.Workload>100?"（過負荷）":"")} / 遅延 {r.Late}件"));
        if(options.Notes)AddSlide("メモ",items.Where(i=>i.Memo.Length>0).Select(i=>i.Name+"\n"+i.Memo));
        if(slides.Count==0)throw new InvalidDataException("出力する内容を1つ以上選択してください。");
        for(int i=0;i<slides.Count;i++){var slide=slides[i];
            // Blank parts are dropped before joining, so a template without a footer and with page
            // numbers off yields an empty footer string.
            string footer=string.Join("  ·  ",new[]{WithoutDefaultBranding(template.Footer),template.PageNumber?$"{i+1} / {slides.Count}":""}.Where(t=>!string.IsNullOrWhiteSpace(t)));
            slide.Shapes.Add(new("text",28,height-28,width-56,16,"","",footer,"#233444",9,template.Font,false,1));
            // The legend is drawn only where RegisterBlock set ShowLegend. Its font size is
            // clamped to 6–9.
            if(template.Legend&&slide.ShowLegend)slide.Shapes.Add(new("text",slide.Layout.Margin,height-52,width-2*slide.Layout.Margin,slide.Layout.LegendHeight,"","","■ タスク   ◆ マイルストーン   ● イベント   ◀ 製造開始"+(options.Overlay&&baseline!=null?"   灰色: Baseline":""),"#233444",Math.Min(9,Math.Max(6,slide.Layout.FontSize)),template.Font,false,1));
        }
        return slides;
        // Adds the background, the title (near the top when TitleArea is "Top", otherwise 92pt
        // above the bottom) and a header line. The slide is appended to slides before it is
        // returned.
        ReportSlide MakeSlide(string subtitle){var slide=new ReportSlide{Title=subtitle,Width=width,Height=height};slides.Add(slide);slide.Shapes.Add(new("rect",0,0,width,height,"#FCFAF5","","","#233444",12,"Yu Gothic UI"));slide.Shapes.Add(new("text",28,template.TitleArea=="Top"?22:height-92,width-56,32,"","",options.Title+" / "+subtitle,"#233444",22,template.Font,true));string header=string.Join("  ·  ",new[]{WithoutDefaultBranding(template.Header),options.Date.ToString("yyyy/MM/dd"),view.Name+(options.SnapshotId==null?" / Current":" / Snapshot")}.Where(t=>!string.IsNullOrWhiteSpace(t)));slide.Shapes.Add(new("text",28,62,width-56,22,"","",header,"#233444",10,template.Font));return slide;}
        // The policy is looked up in order: a per-block override keyed by view id and block title,
        // then the view's policy, then the template's. The result is cloned, so later changes to
        // it cannot leak into the stored policies.
        PaginationPolicy BlockPolicy(string title){return WorkspaceFile.Clone(options.BlockPolicies.GetValueOrDefault(ReportOptions.BlockKey(view.Id,title))??view.PaginationPolicy??template.PaginationPolicy);}
        // The view's own profile is used unless the policy names a specific profile. Single throws
        // if that id is missing from the workspace.
        TimelineProfile BlockProfile(PaginationPolicy policy){var profile=policy.UseViewTimelineProfile||policy.TimelineProfileId==null?TimelineProfileService.Resolve(workspace,view):workspace.TimelineProfiles.Single(p=>p.Id==policy.TimelineProfileId.Value);return WorkspaceFile.Clone(profile);}
        // The legend appears on the first page of a block, and on every page only when
        // RepeatLegend is set.
        void RegisterBlock(ReportSlide slide,Guid id,string title,int number,int count,ReportBlockLayoutSpec layout,PaginationPolicy policy){slide.BlockId=id;slide.BlockName=$"{view.Name} / {title}";slide.BlockPageNumber=number;slide.BlockPageCount=count;slide.Layout=layout;slide.ShowLegend=policy.RepeatLegend||number==1;if(template.PageNumber)slide.Shapes.Add(new("text",28,82,width-56,12,"","",$"{title} {number} / {count}","#233444",8,template.Font));}
        void AddSlide(string title,IEnumerable<string> textRows){
            // An empty section still produces one page with a placeholder row.
            var values=textRows.ToList();if(values.Count==0)values.Add("該当する項目はありません。");
            var policy=BlockPolicy(title);PaginationPolicy.Validate(policy);
            int pages=policy.PageMode switch{PageMode.FitToOne=>1,PageMode.FixedPageCount=>policy.PageCount,_=>ReportLayoutEngine.RecommendedCount(values.Count,height,policy,2)};
            // For example, 25 rows on 3 pages gives a capacity of ceil(8.33)=9, so the pages hold
            // 9, 9 and 7 rows. When there are more pages than rows, trailing pages come out empty.
            int capacity=Math.Max(1,(int)Math.Ceiling(values.Count/(double)pages));
            var pageValues=Enumerable.Range(0,pages).Select(n=>values.Skip(n*capacity).Take(capacity).ToArray()).ToList();
            // Layout is sized for the fullest page, so every page of the block shares the same row
            // height and font.
            var layout=ReportLayoutEngine.Calculate(pageValues.Max(p=>p.Length),width,height,template,policy,BlockProfile(policy),values.Count,2);
            var id=Guid.NewGuid();
            // Rows start at y=106 and advance by RowHeight. The background rect is 94% of the row
            // height, which leaves a small gap between rows.
            for(int p=0;p<pageValues.Count;p++){var slide=MakeSlide(title);RegisterBlock(slide,id,title,p+1,pageValues.Count,layout,policy);double yy=106;foreach(var text in pageValues[p]){
                slide.Shapes.Add(new("rect",layout.Margin,yy,width-2*layout.Margin,layout.RowHeight*.94,"#F0EEE5","","","#233444"));
                slide.Shapes.Add(new("text",layout.Margin+layout.LabelPadding,yy+layout.LabelPadding,width-2*layout.Margin-2*layout.LabelPadding,layout.RowHeight-2*layout.LabelPadding,"","",text,"#233444",layout.FontSize,layout.Font));yy+=layout.RowHeight;
            }}
        }
        void AddTimelineBlock(List<ScheduleRow> source,string title){
            var policy=BlockPolicy(title);PaginationPolicy.Validate(policy);var profile=BlockProfile(policy);
            // When the policy does not use the view's profile, its profile id replaces the view's.
            // The display range can then differ from v's.
            var profileView=WorkspaceFile.Clone(view);if(options.ImportantOnly)profileView.Filters.ImportantOnly=true;if(!policy.UseViewTimelineProfile)profileView.TimelineProfileId=policy.TimelineProfileId;
            profileView=TimelineProfileService.ResolveView(workspace,profileView,options.Date);
            // If the profile changes the display range, the rows are rebuilt against it. The
            // milestone block keeps its Milestone/ManufacturingStart filter.
            if(profileView.DisplayStart!=v.DisplayStart||profileView.DisplayEnd!=v.DisplayEnd)source=title=="日程"?ViewEngine.Build(w,profileView,options.Date):ViewEngine.Build(w,profileView,options.Date).Where(r=>r.Item?.Type is ItemType.Milestone or ItemType.ManufacturingStart).ToList();
            int pages=policy.PageMode switch{PageMode.FitToOne=>1,PageMode.FixedPageCount=>policy.PageCount,_=>ReportLayoutEngine.RecommendedCount(source.Count,height,policy,1)};
            var fullAxis=new TimelineAxis(profileView.DisplayStart,profileView.DisplayEnd,profile,600,options.Date);
            bool timelineSplit=policy.SplitDirection==SplitDirection.Timeline&&pages>1;
            // A timeline split cannot have more pages than days in the range, so every page keeps
            // at least one day.
            if(timelineSplit)pages=Math.Min(pages,(profileView.DisplayEnd-profileView.DisplayStart).Days+1);
            // A timeline split puts every row on every page and divides the dates instead.
            // Otherwise ReportPaginator divides the rows.
            var chunks=timelineSplit?Enumerable.Range(0,pages).Select(_=>source.ToArray()).ToList():ReportPaginator.Split(source,pages,policy.KeepGroupsTogether);
            var layout=ReportLayoutEngine.Calculate(chunks.Max(p=>p.Length),width,height,template,policy,profile,source.Count,1);
            // In Auto mode the page count grows by one until the layout reports no warning. It
            // stops at 100 pages or one row per page.
            while(policy.PageMode==PageMode.Auto&&!timelineSplit&&layout.Warning.Length>0&&pages<Math.Min(100,source.Count)){pages++;chunks=ReportPaginator.Split(source,pages,policy.KeepGroupsTogether);layout=ReportLayoutEngine.Calculate(chunks.Max(p=>p.Length),width,height,template,policy,profile,source.Count,1);}
            layout.RecommendedPageCount=policy.PageMode==PageMode.Auto?pages:layout.RecommendedPageCount;
            var id=Guid.NewGuid();
            // Timeline splitting divides the project period itself, not merely rows.
            var timelineCuts=new List<DateTime>{fullAxis.Start};
            // Each proposed cut is clamped to fall at least one day after the previous cut. It is
            // also clamped to leave at least one day for each of the remaining pages before
            // EndExclusive.
            if(timelineSplit)for(int n=1;n<pages;n++){var proposed=fullAxis.ToDate(fullAxis.Width*n/pages);timelineCuts.Add(proposed<timelineCuts[^1].AddDays(1)?timelineCuts[^1].AddDays(1):proposed>fullAxis.EndExclusive.AddDays(-(pages-n))?fullAxis.EndExclusive.AddDays(-(pages-n)):proposed);}
            timelineCuts.Add(fullAxis.EndExclusive);
            // Using the widest segment as every slice's width keeps the same scale in points per
            // day on all pages.
            double segmentWidth=timelineSplit?Enumerable.Range(0,pages).Max(n=>fullAxis.ToX(timelineCuts[n+1])-fullAxis.ToX(timelineCuts[n])):fullAxis.Width;
            for(int p=0;p<chunks.Count;p++){
                var chunk=chunks[p]; var slide=MakeSlide(title); RegisterBlock(slide,id,title,p+1,chunks.Count,layout,policy);
                // 行見出し・ヘッダーを先に描き、横軸が見出し幅・余白を侵さない位置から始まることを保証する。
                double tableWidth=layout.TableWidth,gx=layout.Margin+tableWidth,gw=layout.GanttWidth;
                var axis=fullAxis;
                if(timelineSplit)axis=TimelineAxis.Slice(fullAxis,timelineCuts[p],timelineCuts[p+1],segmentWidth);
                slide.Timeline=axis;
                double rowH=layout.RowHeight,headerH=layout.HeaderHeight,contentTop=layout.ContentTop,margin=layout.Margin,pad=layout.LabelPadding;
                // Maps a date onto the gantt area, scaling axis coordinates into gw starting at
                // gx.
                double col(DateTime d)=>gx+axis.ToX(d)/axis.Width*gw;
                // Upper header spans narrower than 25pt get no label. The label is shortened by
                // replacing 年 with "/" and removing 月.
                if(policy.RepeatTimelineHeader||p==0)foreach(var upper in TimelineHeaderGenerator.UpperSpans(axis)){double sx=gx+upper.X/axis.Width*gw,sw=upper.Width/axis.Width*gw;if(sw>=25)slide.Shapes.Add(new("text",sx+2,97,sw-4,headerH*.45,"","",upper.Label.Replace("年","/").Replace("月","").TrimEnd('/'),"#233444",Math.Min(8,headerH*.26),layout.Font));}
                slide.Shapes.Add(new("rect",margin,95,tableWidth,headerH,"#E7EDE6","","","#233444"));slide.Shapes.Add(new("text",margin+pad,103,tableWidth-2*pad,22,"","","タスク / 担当 / 期間 / 進捗","#233444",10,template.Font));
                double lastLabelX=-100;
                // Grid lines are drawn for every cell. Lower labels are kept at least 45pt apart
                // and at most 70pt wide, and are skipped below 25pt.
                foreach(var cell in axis.Cells){var sx=gx+cell.X/axis.Width*gw;slide.Shapes.Add(new("line",sx,95,0,headerH+chunk.Length*rowH,"","#E6E2D8","","#233444",12,"Yu Gothic UI",false,.5));if(policy.RepeatTimelineHeader||p==0)if(sx-lastLabelX>=45){var width=Math.Min(70,gx+gw-sx);if(width>=25)slide.Shapes.Add(new("text",sx+2,95+headerH*.5,width-2,headerH*.48,"","",TimelineHeaderGenerator.Lower(cell),"#233444",8,template.Font));lastLabelX=sx;}}
                foreach(var boundary in axis.Boundaries)slide.Shapes.Add(new("line",gx+boundary/axis.Width*gw,95,0,headerH+chunk.Length*rowH,"","#82918C","","#233444",12,"Yu Gothic UI",false,1.4));
                var positions=new Dictionary<Guid,(double x,double right,double y)>();
                for(int r=0;r<chunk.Length;r++){double y=contentTop+r*rowH;var row=chunk[r];var style=StyleEngine.Resolve(w,row.Item,v);
                    slide.Shapes.Add(new("rect",margin,y,width-2*margin,rowH,row.IsHeading?"#E7EDE6":"#FCFAF5","#E6E2D8","","#233444",12,"Yu Gothic UI",false,.5));
                    foreach(var cell in axis.Cells)slide.Shapes.Add(new("line",gx+cell.X/axis.Width*gw,y,0,rowH,"","#E6E2D8","","#233444",12,"Yu Gothic UI",false,.5));
                    double taskWidth=tableWidth*.56;
                    double fs=layout.FontSize;
                    // Labels are indented by one padding step per depth level, up to three levels.
                    slide.Shapes.Add(new("text",margin+pad+Math.Min(row.Depth,3)*pad,y+pad,taskWidth-8,Math.Max(.1,rowH-2*pad),"","",row.Label,"#233444",fs,template.Font,row.IsHeading));
                    slide.Shapes.Add(new("text",margin+taskWidth,y+pad,tableWidth-taskWidth-3,Math.Max(.1,rowH-2*pad),"","",$"{row.Assignees} {row.Start:MM/dd}–{row.End:MM/dd} {row.Progress}%","#233444",fs,template.Font));
                    // When the style hides the bar, the table text for the row remains. Heading
                    // rows are always drawn.
                    if(!style.PowerPointVisible&&!row.IsHeading)continue;
                    // Rows lying wholly outside this page's date slice get no bar.
                    if(row.End<axis.Start||row.Start>=axis.EndExclusive)continue;
                    // right uses the day after End, so the end date is included in the bar.
                    double l=col(row.Start),right=col(row.End.AddDays(1)),h=layout.BarHeight;
                    // Baselineを背面に描き、Actualを前面にする。
                    if(options.Overlay&&baseline!=null&&row.Item is ScheduleItem liveItem){var before=baseline.ScheduleItems.FirstOrDefault(i=>i.Id==liveItem.Id);if(before!=null)slide.Shapes.Add(new("rect",col(before.StartDate),y+rowH*.8,Math.Max(2,col(before.EndDate.AddDays(1))-col(before.StartDate)),rowH*.15,"#BBC0BA","","","#233444",12,"Yu Gothic UI",false,1));}
                    // Late items override the fill when the view shows late tasks. Point shapes
                    // get a fixed SymbolSize width and are shifted by half the bar height, clamped
                    // inside the gantt area.
                    string fill=style.UseProjectColor?row.Color:style.Fill;if(v.ShowLateTask&&row.Item is ScheduleItem item&&ViewEngine.IsLate(item,options.Date))fill="#C9786D";var shape=StyleEngine.Shape(style,row.Item?.Type??ItemType.Group);double barWidth=Math.Max(2,Math.Min(gx+gw-l,right-l));if(shape is "Diamond" or "Ellipse" or "ManufacturingStart"){barWidth=layout.SymbolSize;l=Math.Clamp(l-h/2,gx,gx+gw-h);}
                    // 差分はシェイプ本体を赤枠にする。
                    StylePreset pptStyle=WorkspaceFile.Clone(style);
                    // A row whose start or end differs from the baseline gets a 2pt red border.
                    // The change is made on a clone, so the shared style is untouched.
                    if(options.Overlay&&baseline!=null&&row.Item is ScheduleItem liveChanged){var before=baseline.ScheduleItems.FirstOrDefault(i=>i.Id==liveChanged.Id);if(before is not null&&(before.StartDate!=row.Start||before.EndDate!=row.End)){(pptStyle.Border,pptStyle.BorderWidth)=("#C9786D",2);}}
                    AddSymbol(slide.Shapes,shape,l,y+pad,barWidth,h,fill,pptStyle,layout.SymbolSize*.45);
                    // Outside labels, and all labels on point shapes, start 3pt past the bar and
                    // run to the gantt edge. A label with 8pt or less of room is skipped.
                    if(style.LabelPosition!="None"){bool outside=style.LabelPosition=="Outside"||shape is "Diamond" or "Ellipse" or "ManufacturingStart";double labelX=outside?l+barWidth+3:l+3,labelWidth=outside?gx+gw-labelX:barWidth-6;if(labelWidth>8)slide.Shapes.Add(new("text",labelX,style.LabelPosition=="Above"?y:y+pad,labelWidth,Math.Max(.1,rowH-2*pad),"","",style.Icon+row.Label,style.TextColor,Math.Min(style.FontSize,layout.FontSize),style.Font,style.Bold));}
                    if(style.DatePosition!="None"){double dx=style.DatePosition=="Inside"?l+2:l+barWidth+2,dw=style.DatePosition=="Inside"?barWidth-4:gx+gw-dx;if(dw>8)slide.Shapes.Add(new("text",dx,y+rowH-Math.Min(11,rowH*.4),dw,Math.Min(10,rowH*.4),"","",$"{row.Start:MM/dd}–{row.End:MM/dd}",style.TextColor,Math.Min(7,layout.FontSize),style.Font));}
                    // Records the left edge, right edge and vertical centre of the bar for the
                    // dependency connectors.
                    if(row.Item != null) positions[row.Item.Id]=(l,l+barWidth,y+pad+h/2);
                }
                // A connector is drawn only when both the predecessor and the successor were
                // placed on this page.
                foreach(var row in chunk.Where(r=>r.Item!=null))foreach(var pred in row.Item!.PredecessorIds)if(positions.TryGetValue(pred,out var from)&&positions.TryGetValue(row.Item.Id,out var to))
                {
                    // The elbow sits 3pt after the predecessor or 4pt before the successor,
                    // whichever is further right, and is capped at the gantt's right edge.
                    double elbowX=Math.Min(gx+gw,Math.Max(from.right+3,to.x-4));
                    slide.Shapes.Add(new("line",from.right,from.y,elbowX-from.right,0,"","#82918C","","#233444",12,"Yu Gothic UI",false,.6));
                    slide.Shapes.Add(new("line",elbowX,Math.Min(from.y,to.y),0,Math.Abs(to.y-from.y),"","#82918C","","#233444",12,"Yu Gothic UI",false,.6));
                    slide.Shapes.Add(new("line",Math.Min(elbowX,to.x),to.y,Math.Abs(to.x-elbowX),0,"","#82918C","","#233444",12,"Yu Gothic UI",false,.6));
                }
                // The dashed today line appears only on the page whose date slice contains
                // options.Date.
                if(v.ShowToday&&options.Date>=axis.Start&&options.Date<axis.EndExclusive)slide.Shapes.Add(new("line",col(options.Date),95,0,headerH+chunk.Length*rowH,"","#C9786D","","#233444",12,"Yu Gothic UI",false,1,"Dash"));
                if(chunk.Length==0)slide.Shapes.Add(new("text",32,145,width-64,30,"","","この表示条件に該当するタスクはありません。","#233444",14,template.Font));
            }
        }
    }

    /// <summary>
    /// Draws one schedule symbol with optional end markers. Period and Phase shapes become a
    /// horizontal line with fixed markers, and any unknown shape becomes a rounded rect.
    /// </summary>
    public static void AddSymbol(List<ReportShape> target,string shape,double x,double y,double width,double height,string color,StylePreset style,double markerSize=8)
    {
        void Marker(string marker,double mx)
        {
            if(marker=="")return;
            // A triangle marker at the start x points left. One at any other position points
            // right.
            string geometry=marker=="Circle"?"ellipse":marker=="Diamond"?"diamond":mx==x?"triangleLeft":"triangleRight";
            target.Add(new(geometry,mx-markerSize/2,y+height/2-markerSize/2,markerSize,markerSize,color,style.Border,"","#233444",12,"Yu Gothic UI",false,style.BorderWidth));
        }
        string s=shape switch{"Rectangle"=>"rect","Diamond"=>"diamond","Ellipse"=>"ellipse","ManufacturingStart"=>"leftPentagon",
            "Period" or "Phase"=>"line",_=>"roundRect"};
        // A line is placed at the vertical centre with zero height and no fill, so only the border
        // colour and line style show.
        target.Add(new(s,x,s=="line"?y+height/2:y,width,s=="line"?0:height,s=="line"?"":color,style.Border,"","#233444",12,"Yu Gothic UI",false,style.BorderWidth,style.LineStyle));
        // Period always gets circles and Phase always gets arrows. Other shapes use the style's
        // own start and end markers, and an empty marker name draws nothing.
        Marker(shape=="Period"?"Circle":shape=="Phase"?"Arrow":style.StartMarker,x);
        Marker(shape=="Period"?"Circle":shape=="Phase"?"Arrow":style.EndMarker,x+width);
    }
}
