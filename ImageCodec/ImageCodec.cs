/*
 * Reads one request from standard input (a four-byte length, a JSON header of that length, then a
 * payload) and writes one reply to standard output in the same framing, followed by the encoded
 * image. A "decode" request turns an encoded image into a PNG after applying any embedded colour
 * profile through MatrixRgb.Convert and then the EXIF orientation. A "tiff" request wraps raw
 * four-byte pixels as a Zip-compressed TIFF at the given DPI. Each check throws, and the catch in
 * Main turns any exception into a failure reply whose code names the value last stored in the
 * shared stage field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class ImageCodec
{
    /// <summary>
    /// MaxBytes caps encoded input and output at 32 MiB; MaxPixels times four bytes is 100663296,
    /// which equals 3*MaxBytes, the largest buffer Read allows.
    /// </summary>
    private const Int32 MaxBytes = 33554432;
    private const Int32 MaxPixels = 25165824;
    /// <summary>
    /// The 8192-character limit matches the largest header length Main accepts.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer{ MaxJsonLength=8192, RecursionLimit=8 };
    /// <summary>
    /// Set just before each step whose failure should be reported by name; the catch in Main reads
    /// whatever value was stored last.
    /// </summary>
    private static String stage="PROTOCOL";

    private static Byte[] Read(Stream input, Int32 count)
    {
        if (count < 0 || count > 3*MaxBytes) throw new InvalidDataException();
        var value=new Byte[count]; var offset=0;
        // Stream.Read may return fewer bytes than asked, so this loops until count bytes have
        // arrived; a zero return means the stream ended early and fails the request.
        while (offset < count)
        {
            var n=input.Read(value,offset,checked(count-offset)); if (n==0) throw new EndOfStreamException();
            offset=checked(offset+n);
        }
        return value;
    }
    private static void Exact(Dictionary<String,Object> value, params String[] keys)
    {
        // The header must carry exactly the listed keys, so a missing key or any extra key is
        // rejected.
        if (value==null || value.Count!=keys.Length) throw new InvalidDataException();
        foreach (var key in keys) if (!value.ContainsKey(key)) throw new InvalidDataException();
    }
    private static Int32 Integer(Dictionary<String,Object> value,String key,Int32 min,Int32 max)
    {
        // Only a value already boxed as Int32 passes; strings and other numeric types are
        // rejected, not converted.
        var v=value[key]; if (!(v is Int32)) throw new InvalidDataException();
        var n=(Int32)v; if (n<min || n>max) throw new InvalidDataException(); return n;
    }
    private static Double Number(Dictionary<String,Object> value,String key,Double min,Double max)
    {
        // Accepts integral or fractional JSON numbers, then rejects NaN, infinities and anything
        // outside [min, max].
        var v=value[key]; if (!(v is Int32 || v is Double || v is Decimal)) throw new InvalidDataException();
        var n=Convert.ToDouble(v); if (Double.IsNaN(n) || Double.IsInfinity(n) || n<min || n>max) throw new InvalidDataException(); return n;
    }
    private static void Size(Int32 width,Int32 height)
    {
        stage="LIMIT";
        // Each side must be 1..16384 and the area at most MaxPixels: 6144×4096 is exactly 25165824
        // and passes, while 8192×4096 (33554432) fails.
        if (width<1 || height<1 || width>16384 || height>16384 || checked((Int64)width*height)>MaxPixels) throw new InvalidDataException();
    }
    private static Int32 Orientation(BitmapFrame frame)
    {
        var metadata=frame.Metadata as BitmapMetadata; if (metadata==null) return 1;
        // The EXIF Orientation tag (274) is looked for first under the JPEG APP1 block, then at
        // the top-level IFD; a path the format does not support raises one of the caught
        // exceptions, and the next path is tried.
        var paths=new[]{"/app1/ifd/{ushort=274}","/ifd/{ushort=274}"};
        foreach (var path in paths)
        {
            Object value;
            try
            {
                value=metadata.GetQuery(path);
            }
            catch (NotSupportedException) { continue; }
            catch (ArgumentException) { continue; }
            catch (COMException) { continue; }
            if (value==null) continue;
            var orientation=Convert.ToInt32(value);
            // A present tag outside the eight EXIF values fails the request rather than being
            // ignored.
            if (orientation<1 || orientation>8) throw new InvalidDataException();
            return orientation;
        }
        return 1;
    }
    /// <summary>
    /// Expects Bgra32 input, since it copies exactly four bytes per pixel; even orientation 1
    /// rebuilds the image as a fresh 96-DPI Bgra32 bitmap.
    /// </summary>
    private static BitmapSource Orient(BitmapSource source,Int32 orientation)
    {
        var width=source.PixelWidth; var height=source.PixelHeight;
        var pixels=new Byte[checked(width*height*4)]; source.CopyPixels(pixels,checked(width*4),0);
        if (orientation==1) return BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,pixels,checked(width*4));
        // Orientations 5 to 8 swap axes, so output width and height trade places.
        var ow=orientation>=5?height:width; var oh=orientation>=5?width:height;
        var output=new Byte[pixels.Length];
        for (var dy=0; dy<height; dy=checked(dy+1)) for (var dx=0; dx<width; dx=checked(dx+1))
        {
            // (dx, dy) walks the source and (sx, sy) is where that pixel lands; for orientation 6
            // and a 4×2 source the output is 2×4, and source (0,0) lands at (1,0), the top-right
            // corner, a clockwise quarter turn.
            var sx=dx; var sy=dy;
            switch(orientation)
            {
                case 2: sx=width-1-dx; break;
                case 3: sx=width-1-dx; sy=height-1-dy; break;
                case 4: sy=height-1-dy; break;
                case 5: sx=dy; sy=dx; break;
                case 6: sx=height-1-dy; sy=dx; break;
                case 7: sx=height-1-dy; sy=width-1-dx; break;
                case 8: sx=dy; sy=width-1-dx; break;
            }
            Buffer.BlockCopy(pixels,checked((dy*width+dx)*4),output,checked((sy*ow+sx)*4),4);
        }
        return BitmapSource.Create(ow,oh,96,96,PixelFormats.Bgra32,null,output,checked(ow*4));
    }
    private static Byte[] Encode(BitmapSource bitmap,String format)
    {
        stage="ENCODE";
        // TIFF output uses Zip compression and any other format string gets PNG; the frame is
        // tagged with the default colour context for Bgra32.
        BitmapEncoder encoder = format=="tiff" ? (BitmapEncoder)new TiffBitmapEncoder{ Compression=TiffCompressOption.Zip } : new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap,null,null,new System.Collections.ObjectModel.ReadOnlyCollection<ColorContext>(new[]{new ColorContext(PixelFormats.Bgra32)})));
        using (var stream=new MemoryStream())
        {
            encoder.Save(stream);
            // Output is held to the same 32 MiB cap as input and is reported as a LIMIT failure.
            if (stream.Length>MaxBytes){ stage="LIMIT"; throw new InvalidDataException(); }
            return stream.ToArray();
        }
    }
    private static void Write(Object metadata,Byte[] bytes)
    {
        var stream=Console.OpenStandardOutput();
        // The reply is a four-byte JSON length in the machine's byte order from BitConverter, then
        // the UTF-8 JSON, then the optional payload whose size the JSON's length field states.
        var json=Encoding.UTF8.GetBytes(Json.Serialize(metadata)); var length=BitConverter.GetBytes(json.Length);
        stream.Write(length,0,length.Length); stream.Write(json,0,json.Length);
        if (bytes!=null) stream.Write(bytes,0,bytes.Length); stream.Flush();
    }
    [STAThread]
    private static Int32 Main(String[] args)
    {
        try
        {
            // All input comes through standard input, so any command-line argument is refused.
            if (args.Length!=0) throw new InvalidDataException();
            var input=Console.OpenStandardInput();
            var headerLength=BitConverter.ToInt32(Read(input,4),0);
            if (headerLength<1 || headerLength>8192) throw new InvalidDataException();
            // The header must parse to a JSON object holding an operation key; arrays, scalars or
            // a missing key fail while stage is still PROTOCOL.
            var header=Json.DeserializeObject(Encoding.UTF8.GetString(Read(input,headerLength))) as Dictionary<String,Object>;
            if (header==null || !header.ContainsKey("operation")) throw new InvalidDataException();
            var operation=header["operation"] as String;
            var orientation=1; var embedded=false;
            BitmapSource result;
            if (operation=="decode")
            {
                Exact(header,"operation","length"); var length=Integer(header,"length",1,MaxBytes);
                var bytes=Read(input,length);
                stage="DECODE";
                // Colour profiles are ignored by the decoder so an embedded profile can be applied
                // explicitly below; multi-frame inputs are refused just after.
                var decoder=BitmapDecoder.Create(new MemoryStream(bytes,false),BitmapCreateOptions.PreservePixelFormat|BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.Default);
                if (decoder.Frames.Count!=1){ stage="PAGES"; throw new InvalidDataException(); }
                var frame=decoder.Frames[0]; Size(frame.PixelWidth,frame.PixelHeight);
                stage="DECODE";
                BitmapSource decoded=frame;
                // Only the first embedded colour context is applied, and the embedded flag is
                // reported back in the reply.
                if (frame.ColorContexts!=null && frame.ColorContexts.Count>0)
                {
                    stage="PROFILE"; decoded=MatrixRgb.Convert(frame,frame.ColorContexts[0]); embedded=true;
                }
                if (decoded.Format!=PixelFormats.Bgra32) decoded=new FormatConvertedBitmap(decoded,PixelFormats.Bgra32,null,0);
                // Orientation is read from the original frame's metadata, then applied to the
                // colour-converted Bgra32 pixels.
                stage="ORIENTATION"; orientation=Orientation(frame); result=Orient(decoded,orientation);
            }
            else if (operation=="tiff")
            {
                Exact(header,"operation","width","height","dpi","length");
                int width=Integer(header,"width",1,16384),height=Integer(header,"height",1,16384);
                var dpi=Number(header,"dpi",36,2400); Size(width,height);
                var length=Integer(header,"length",4,3*MaxBytes);
                // The payload must be exactly four bytes per pixel; a 3×2 image needs length 24.
                if (length!=checked(width*height*4)) throw new InvalidDataException();
                var pixels=Read(input,length);
                // Swaps the first and third byte of every pixel, reversing those two channels to
                // fit Bgra32 while the second and fourth bytes stay put.
                for (var offset=0; offset<pixels.Length; offset=checked(offset+4)) { var v=pixels[offset]; pixels[offset]=pixels[offset+2]; pixels[offset+2]=v; }
                result=BitmapSource.Create(width,height,dpi,dpi,PixelFormats.Bgra32,null,pixels,checked(width*4));
            }
            else throw new InvalidDataException();
            // Any byte after the payload makes the whole request fail.
            if (input.ReadByte()!=-1) throw new InvalidDataException();
            // Freezing makes the bitmap read-only before it is encoded.
            result.Freeze(); var encoded=Encode(result,operation=="tiff"?"tiff":"png");
            Write(new { ok=true,width=result.PixelWidth,height=result.PixelHeight,orientation=orientation,embedded=embedded,length=encoded.Length,format=operation=="tiff"?"tiff":"png" },encoded);
            return 0;
        }
        catch
        {
            // Any exception, including overflow from checked arithmetic and decoder errors, yields
            // this failure shape with no payload, and exit code 1.
            Write(new { ok=false,code="EDITOR_FORMAT_"+stage,length=0 },null);
            return 1;
        }
    }
}
