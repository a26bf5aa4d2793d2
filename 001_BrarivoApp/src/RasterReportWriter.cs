using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brarivo.Core;
namespace Brarivo.App;
/// <summary>Writes report slides as PNG images or as a PDF 1.4 with one page image per slide.</summary>
public static class RasterReportWriter
{
	const double Scale=2;
	/// <summary>Renders a slide's ReportCanvas at twice the slide size (slide points as 96-dpi pixels).</summary>
	static BitmapSource Render(ReportSlide slide){var canvas=new ReportCanvas(slide);canvas.Measure(new(slide.Width,slide.Height));canvas.Arrange(new(0,0,slide.Width,slide.Height));canvas.UpdateLayout();var bitmap=new RenderTargetBitmap((int)Math.Ceiling(slide.Width*Scale),(int)Math.Ceiling(slide.Height*Scale),96*Scale,96*Scale,PixelFormats.Pbgra32);bitmap.Render(canvas);bitmap.Freeze();return bitmap;}
	/// <summary>Writes to a temporary file beside the target and swaps it in; an existing file survives as path + ".bak", as PowerPointWriter does.</summary>
	static void Save(string path,Action<Stream> write){string full=Path.GetFullPath(path);Directory.CreateDirectory(Path.GetDirectoryName(full)!);string temp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
		try{using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){write(f);f.Flush(true);}if(File.Exists(full))File.Replace(temp,full,full+".bak");else File.Move(temp,full);}finally{if(File.Exists(temp))File.Delete(temp);}}
	/// <summary>One PNG per slide; several slides give numbered files (report-1.png, report-2.png…). Returns the paths written.</summary>
	public static List<string> WritePng(string path,IReadOnlyList<ReportSlide> slides)
	{
		if(slides.Count==0)throw new InvalidDataException("出力スライドがありません。");
		List<string> files=slides.Count==1?[path]:slides.Select((_,i)=>Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!,$"{Path.GetFileNameWithoutExtension(path)}-{i+1}{Path.GetExtension(path)}")).ToList();
		for(int i=0;i<slides.Count;i++){var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(Render(slides[i])));Save(files[i],encoder.Save);}
		return files;
	}
	/// <summary>A PDF 1.4 file: catalog, page tree, then per slide a page of slide size in points, its content stream and its image (RGB on white, FlateDecode).</summary>
	public static void WritePdf(string path,IReadOnlyList<ReportSlide> slides)
	{
		if(slides.Count==0)throw new InvalidDataException("出力スライドがありません。");
		Save(path,f=>{
			var offsets=new List<long>();string N(double v)=>v.ToString("0.##",CultureInfo.InvariantCulture);
			void Text(string s)=>f.Write(Encoding.ASCII.GetBytes(s));
			void Obj(string head,byte[]? stream=null){offsets.Add(f.Position);Text($"{offsets.Count} 0 obj\n{head}\n");if(stream is not null){Text("stream\n");f.Write(stream);Text("\nendstream\n");}Text("endobj\n");}
			Text("%PDF-1.4\n");
			Obj("<< /Type /Catalog /Pages 2 0 R >>");
			Obj($"<< /Type /Pages /Kids [{string.Join(" ",slides.Select((_,i)=>$"{3+3*i} 0 R"))}] /Count {slides.Count} >>");
			foreach(var slide in slides)
			{
				var image=Render(slide);int w=image.PixelWidth,h=image.PixelHeight,n=offsets.Count+1;var bgra=new byte[w*h*4];image.CopyPixels(bgra,w*4,0);var rgb=new byte[w*h*3];
				// Premultiplied colour over white: c + (255 - alpha).
				for(int p=0;p<w*h;p++)for(int c=0;c<3;c++)rgb[p*3+c]=(byte)(bgra[p*4+2-c]+255-bgra[p*4+3]);
				var packed=new MemoryStream();using(var z=new ZLibStream(packed,CompressionLevel.Optimal,true))z.Write(rgb);
				var content=Encoding.ASCII.GetBytes($"q {N(slide.Width)} 0 0 {N(slide.Height)} 0 0 cm /Im0 Do Q");
				Obj($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {N(slide.Width)} {N(slide.Height)}] /Resources << /XObject << /Im0 {n+2} 0 R >> >> /Contents {n+1} 0 R >>");
				Obj($"<< /Length {content.Length} >>",content);
				Obj($"<< /Type /XObject /Subtype /Image /Width {w} /Height {h} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /FlateDecode /Length {packed.Length} >>",packed.ToArray());
			}
			long xref=f.Position;Text($"xref\n0 {offsets.Count+1}\n0000000000 65535 f \n{string.Concat(offsets.Select(o=>$"{o:D10} 00000 n \n"))}trailer\n<< /Size {offsets.Count+1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
		});
	}
}
