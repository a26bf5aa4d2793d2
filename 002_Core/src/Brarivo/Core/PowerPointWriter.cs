/*
 * Builds a minimal PowerPoint package from a list of ReportSlide objects and writes it to a path.
 * Write emits the zip parts in turn: content types, package and presentation relationships, the
 * presentation part, one slide master, one blank layout, a fixed theme, then one slide part per
 * ReportSlide. Shape converts each ReportShape into a DrawingML shape, and Fill, Color and Emu
 * turn colors and point sizes into package values. The zip goes to a temporary file beside the
 * target. It is flushed to disk and then swapped in, and any leftover temporary file is deleted.
 */
using System.IO.Compression;
using System.Xml.Linq;

namespace Brarivo.Core;

public static class PowerPointWriter
{
    private static readonly XNamespace P = "http://schemas.openxmlformats.org/presentationml/2006/main";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";
    private static XElement E(XNamespace ns, string name, params object[] content) => new(ns + name, content);
    private static XAttribute Attr(string name, object value) => new(name, value);
    /// <summary>
    /// Converts points to EMU at 12700 per point, rounding to the nearest whole unit, e.g. 10.5 pt
    /// gives 133350.
    /// </summary>
    private static long Emu(double value) => (long)Math.Round(value * 12700);
    private static string Color(string hex)
    {
        // Drops any leading '#' and keeps only the last six hex digits, so "#4F8C90" and the ARGB
        // form "#804F8C90" both yield "4F8C90".
        string x = hex.TrimStart('#');
        return x[^6..].ToUpperInvariant();
    }
    /// <summary>
    /// An empty color gives noFill. A 9-character "#AARRGGBB" value also adds alpha in thousandths
    /// of a percent from the AA byte, e.g. "#80..." gives 128*100000/255 = 50196 by integer
    /// division.
    /// </summary>
    private static XElement Fill(string color) => color.Length == 0 ? E(A,"noFill") : E(A,"solidFill",E(A,"srgbClr",Attr("val",Color(color)),color.Length==9?E(A,"alpha",Attr("val",Convert.ToInt32(color[1..3],16)*100000/255)):Array.Empty<object>()));
    /// <summary>
    /// Every shape tree needs this group header. The group itself takes id 1, which is why slide
    /// shapes are numbered from 2.
    /// </summary>
    private static XElement Tree(IEnumerable<XElement>? shapes=null) => E(P,"spTree",E(P,"nvGrpSpPr",E(P,"cNvPr",Attr("id",1),Attr("name","")),E(P,"cNvGrpSpPr"),E(P,"nvPr")),E(P,"grpSpPr",E(A,"xfrm",E(A,"off",Attr("x",0),Attr("y",0)),E(A,"ext",Attr("cx",0),Attr("cy",0)),E(A,"chOff",Attr("x",0),Attr("y",0)),E(A,"chExt",Attr("cx",0),Attr("cy",0)))),shapes??[]);
    private static XElement Mapping() => E(P,"clrMapOvr",E(A,"masterClrMapping"));
    public static void Write(string path,IReadOnlyList<ReportSlide> slides)
    {
        if(slides.Count==0)throw new InvalidDataException("出力スライドがありません。");
        // All slides must match the first slide's size within 0.001, because the package has a
        // single sldSz taken from slides[0].
        foreach(var slide in slides)if(Math.Abs(slide.Width-slides[0].Width)>.001||Math.Abs(slide.Height-slides[0].Height)>.001)throw new InvalidDataException("スライドサイズが不一致です。");
        // The temporary name sits in the target's own directory with a random suffix, so
        // concurrent writes do not collide.
        string full=Path.GetFullPath(path); Directory.CreateDirectory(Path.GetDirectoryName(full)!); string temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
        // The archive is disposed at the end of this block, which writes the zip directory before
        // the file is reopened and swapped in.
        using(var zip=ZipFile.Open(temp,ZipArchiveMode.Create)){
            void Part(string name,XElement root){using var s=zip.CreateEntry(name,CompressionLevel.Optimal).Open();new XDocument(new XDeclaration("1.0","UTF-8","yes"),root).Save(s);}
            XNamespace ct="http://schemas.openxmlformats.org/package/2006/content-types";
            var partTypes=new List<(string part,string type)>{("/ppt/presentation.xml","presentation.main"),("/ppt/slideMasters/slideMaster1.xml","slideMaster"),("/ppt/slideLayouts/slideLayout1.xml","slideLayout")};
            // Every slide part needs a content-type override, slide1.xml through slideN.xml.
            partTypes.AddRange(Enumerable.Range(1,slides.Count).Select(n=>($"/ppt/slides/slide{n}.xml","slide")));
            Part("[Content_Types].xml",E(ct,"Types",
                E(ct,"Default",Attr("Extension","rels"),Attr("ContentType","application/vnd.openxmlformats-package.relationships+xml")),
                E(ct,"Default",Attr("Extension","xml"),Attr("ContentType","application/xml")),
                partTypes.Select(o=>E(ct,"Override",Attr("PartName",o.part),Attr("ContentType","application/vnd.openxmlformats-officedocument.presentationml."+o.type+"+xml"))),
                E(ct,"Override",Attr("PartName","/ppt/theme/theme1.xml"),Attr("ContentType","application/vnd.openxmlformats-officedocument.theme+xml"))));
            Part("_rels/.rels",Rels(("rId1","officeDocument","ppt/presentation.xml")));
            // rId1 is reserved for the master, so slide n uses rId(n+1); the sldIdLst below must
            // use the same ids.
            var relations=new List<(string id,string type,string target)>{("rId1","slideMaster","slideMasters/slideMaster1.xml")};relations.AddRange(Enumerable.Range(1,slides.Count).Select(n=>($"rId{n+1}","slide",$"slides/slide{n}.xml")));
            Part("ppt/_rels/presentation.xml.rels",Rels(relations.ToArray()));
            // Master ids start at 2147483648 and slide ids run from 256 upward (255+n), the ranges
            // the presentation schema allows.
            Part("ppt/presentation.xml",E(P,"presentation",new XAttribute(XNamespace.Xmlns+"a",A),new XAttribute(XNamespace.Xmlns+"r",R),
                E(P,"sldMasterIdLst",E(P,"sldMasterId",Attr("id",2147483648L),new XAttribute(R+"id","rId1"))),
                E(P,"sldIdLst",Enumerable.Range(1,slides.Count).Select(n=>E(P,"sldId",Attr("id",255+n),new XAttribute(R+"id","rId"+(n+1))))),
                E(P,"sldSz",Attr("cx",Emu(slides[0].Width)),Attr("cy",Emu(slides[0].Height))),E(P,"notesSz",Attr("cx",6858000),Attr("cy",9144000))));
            var cmap=E(P,"clrMap",Attr("bg1","lt1"),Attr("tx1","dk1"),Attr("bg2","lt2"),Attr("tx2","dk2"),Attr("accent1","accent1"),Attr("accent2","accent2"),Attr("accent3","accent3"),Attr("accent4","accent4"),Attr("accent5","accent5"),Attr("accent6","accent6"),Attr("hlink","hlink"),Attr("folHlink","folHlink"));
            Part("ppt/slideMasters/slideMaster1.xml",E(P,"sldMaster",E(P,"cSld",Tree()),cmap,E(P,"sldLayoutIdLst",E(P,"sldLayoutId",Attr("id",2147483649L),new XAttribute(R+"id","rId1"))),
            E(P,"txStyles",E(P,"titleStyle"),E(P,"bodyStyle"),E(P,"otherStyle"))));
            // rId1 here must match the r:id in the master's sldLayoutIdLst; rId2 links the theme.
            Part("ppt/slideMasters/_rels/slideMaster1.xml.rels",Rels(("rId1","slideLayout","../slideLayouts/slideLayout1.xml"),("rId2","theme","../theme/theme1.xml")));
            Part("ppt/slideLayouts/slideLayout1.xml",E(P,"sldLayout",Attr("type","blank"),Attr("preserve",1),E(P,"cSld",Attr("name","Report"),Tree()),Mapping()));
            Part("ppt/slideLayouts/_rels/slideLayout1.xml.rels",Rels(("rId1","slideMaster","../slideMasters/slideMaster1.xml")));
            static XElement Fonts(string tag)=>E(A,tag,E(A,"latin",Attr("typeface","Yu Gothic UI")),E(A,"ea",Attr("typeface","Yu Gothic UI")),E(A,"cs",Attr("typeface","Yu Gothic UI")));
            // Fixed theme palette; slides always carry explicit colors from each shape rather than
            // referring to these.
            var colors=new (string tag,string value)[]{("dk1","233444"),("lt1","FCFAF5"),("dk2","357C80"),("lt2","E7EDE6"),("accent1","4F8C90"),("accent2","789B7C"),("accent3","7299BC"),("accent4","BD9B50"),("accent5","C9786D"),("accent6","82918C"),("hlink","357C80"),("folHlink","789B7C")};
            Part("ppt/theme/theme1.xml",E(A,"theme",Attr("name","Report"),
                E(A,"themeElements",E(A,"clrScheme",Attr("name","Report"),colors.Select(c=>E(A,c.tag,E(A,"srgbClr",Attr("val",c.value))))),
                    E(A,"fontScheme",Attr("name","Report"),Fonts("majorFont"),Fonts("minorFont")),
                    E(A,"fmtScheme",Attr("name","Report"),E(A,"fillStyleLst",Enumerable.Range(0,3).Select(_=>PlaceholderFill())),
                        E(A,"lnStyleLst",Enumerable.Range(1,3).Select(n=>E(A,"ln",Attr("w",12700*n),PlaceholderFill(),E(A,"prstDash",Attr("val","solid"))))),
                        E(A,"effectStyleLst",Enumerable.Range(0,3).Select(_=>E(A,"effectStyle",E(A,"effectLst")))),
                        E(A,"bgFillStyleLst",Enumerable.Range(0,3).Select(_=>PlaceholderFill())))),
                    E(A,"objectDefaults"),E(A,"extraClrSchemeLst")));
            for(int i=0;i<slides.Count;i++){
                // Shape ids start at n+2 because the group tree holds id 1.
                Part($"ppt/slides/slide{i+1}.xml",E(P,"sld",E(P,"cSld",Attr("name",slides[i].Title),Tree(slides[i].Shapes.Select((s,n)=>Shape(s,n+2)))),Mapping()));
                Part($"ppt/slides/_rels/slide{i+1}.xml.rels",Rels(("rId1","slideLayout","../slideLayouts/slideLayout1.xml")));
            }
        }
        // Reopens the finished zip and flushes with flushToDisk so its bytes are on disk before
        // the rename.
        using(var f=new FileStream(temp,FileMode.Open,FileAccess.ReadWrite,FileShare.None))f.Flush(true);
        // An existing file is replaced, and its previous contents are kept as "<path>.bak".
        // Otherwise the temporary file is simply moved into place.
        if(File.Exists(full))File.Replace(temp,full,full+".bak");else File.Move(temp,full);
        }finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Any Kind not mapped in the switch is passed straight through as the preset geometry name.
    /// "leftPentagon" is a horizontally flipped homePlate. The triangles are rotated, with rot in
    /// 60000ths of a degree: 16200000 is 270° and 5400000 is 90°.
    /// </summary>
    static XElement Shape(ReportShape s,int id)
    {
        string prst=s.Kind switch{"text"=>"rect","leftPentagon"=>"homePlate",
            "triangleLeft"or"triangleRight"=>"triangle",_=>s.Kind};
        var xfrm=E(A,"xfrm",
            s.Kind=="leftPentagon"?Attr("flipH",1):Array.Empty<object>(),
            s.Kind=="triangleLeft"?Attr("rot",16200000):s.Kind=="triangleRight"?Attr("rot",5400000):Array.Empty<object>(),
            E(A,"off",Attr("x",Emu(s.X)),Attr("y",Emu(s.Y))),E(A,"ext",Attr("cx",Math.Max(0,Emu(s.Width))),Attr("cy",Math.Max(0,Emu(s.Height)))));
        // Only "Dash" and "Dot" select a dash pattern; every other value draws a solid line.
        var spPr=E(P,"spPr",xfrm,E(A,"prstGeom",Attr("prst",prst),E(A,"avLst")),Fill(s.Fill),E(A,"ln",Attr("w",Emu(s.LineWidth)),Fill(s.Border),E(A,"prstDash",Attr("val",s.Dash=="Dash"?"dash":s.Dash=="Dot"?"sysDot":"solid"))));
        // Text shapes are flagged as text boxes.
        var node=E(P,"sp",E(P,"nvSpPr",E(P,"cNvPr",Attr("id",id),Attr("name",$"{s.Kind} {id}")),E(P,"cNvSpPr",s.Kind=="text"?Attr("txBox",1):Array.Empty<object>()),E(P,"nvPr")),spPr);
        // A text body is added only when there is text or the kind is "text". It uses zero insets,
        // clipping and no autofit. Carriage returns are removed and each '\n' line becomes its own
        // paragraph. Size is in hundredths of a point, e.g. 10.5 gives 1050.
        if(s.Text.Length>0||s.Kind=="text")node.Add(E(P,"txBody",E(A,"bodyPr",Attr("wrap","square"),Attr("vertOverflow","clip"),Attr("horzOverflow","clip"),Attr("lIns",0),Attr("tIns",0),Attr("rIns",0),Attr("bIns",0),E(A,"noAutofit")),E(A,"lstStyle"),
            s.Text.Replace("\r","").Split('\n').Select(line=>E(A,"p",E(A,"pPr",Attr("algn","l")),E(A,"r",E(A,"rPr",Attr("lang","ja-JP"),Attr("sz",(int)Math.Round(s.FontSize*100)),Attr("b",s.Bold?1:0),Fill(s.TextColor),E(A,"latin",Attr("typeface",s.Font)),E(A,"ea",Attr("typeface",s.Font))),E(A,"t",line)),E(A,"endParaRPr",Attr("lang","ja-JP"),Attr("sz",(int)Math.Round(s.FontSize*100)))))));
        return node;
    }
    /// <summary>
    /// The Type is the relationships namespace plus "/" plus the short name, e.g. "slide" gives
    /// ".../relationships/slide".
    /// </summary>
    internal static XElement Rels(params (string id,string type,string target)[] links)=>E(Rel,"Relationships",links.Select(l=>E(Rel,"Relationship",Attr("Id",l.id),Attr("Type",R.NamespaceName+"/"+l.type),Attr("Target",l.target))));
    /// <summary>
    /// phClr lets each theme style take the color of whatever uses it.
    /// </summary>
    internal static XElement PlaceholderFill()=>E(A,"solidFill",E(A,"schemeClr",Attr("val","phClr")));
}
