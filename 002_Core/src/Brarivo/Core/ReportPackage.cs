/*
 * Models generated report output as blocks, each with its own layout spec and slides. The flat
 * Slides list is rebuilt from the blocks on every read.
 */
using System.Text.Json.Serialization; namespace Brarivo.Core;
/// <summary>
/// FromSlides groups slides by BlockId in first-seen order and takes each block's name and layout
/// from its first slide.
/// </summary>
public sealed class ReportPackage{public List<ReportBlock> Blocks{get;set;}=new();public List<ReportSlide> Slides=>Blocks.SelectMany(b=>b.Slides).ToList();public static ReportPackage FromSlides(IEnumerable<ReportSlide> slides)=>new(){Blocks=slides.GroupBy(s=>s.BlockId).Select(g=>new ReportBlock{Id=g.Key,Name=g.First().BlockName,Layout=g.First().Layout,Slides=g.ToList()}).ToList()};}
public sealed class ReportBlock{public Guid Id{get;set;}=Guid.NewGuid();public string Name{get;set;}="";public ReportBlockLayoutSpec Layout{get;set;}=new();public List<ReportSlide> Slides{get;set;}=[];}
/// <summary>
/// Defaults match the layout engine's base values: header 34, margin 28, and content top 129, which
/// is 95 plus the header.
/// </summary>
public sealed class ReportBlockLayoutSpec{public string Font{get;set;}="Yu Gothic UI";public double FontSize{get;set;}public double RowHeight{get;set;}public double TableWidth{get;set;}public double GanttWidth{get;set;}public double HeaderHeight{get;set;}=34;public double Margin{get;set;}=28;public double ContentTop{get;set;}=129;public double BarHeight{get;set;}public double SymbolSize{get;set;}public double LabelPadding{get;set;}public double LegendHeight{get;set;}public TimelineProfile TimelineProfile{get;set;}=new();public int RecommendedPageCount{get;set;}public string Warning{get;set;}="";}
