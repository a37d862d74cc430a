/*
 * Applies an embedded ICC colour profile to a decoded frame and returns sRGB-encoded Bgra32
 * pixels. Convert reads the whole profile through Profile. For RGB profiles without an A2B0 table,
 * it builds an XYZ matrix from the rXYZ, gXYZ and bXYZ tags plus one 256-entry linearising curve
 * per channel from Trc; other profiles go to WPF's ColorConvertedBitmap. Multi-byte profile values
 * are read big-endian through U32, and a malformed field throws InvalidDataException.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

internal static class MatrixRgb
{
    private static UInt32 U32(Byte[] b,Int32 at)
    {
        if (at<0 || checked(at+4)>b.Length) throw new InvalidDataException();
        // Reads a big-endian unsigned 32-bit value after checking all four bytes lie inside the
        // buffer.
        return checked((UInt32)b[at]<<24|(UInt32)b[at+1]<<16|(UInt32)b[at+2]<<8|b[at+3]);
    }
    /// <summary>
    /// ICC s15Fixed16 value: the bits as a signed integer over 65536, so 0x00018000 gives 1.5 and
    /// 0xFFFF0000 gives -1.0.
    /// </summary>
    private static Double Fixed(Byte[] b,Int32 at){ return unchecked((Int32)U32(b,at))/65536.0; }
    private static Int32 Tag(Byte[] b,String name,out Int32 length)
    {
        // The tag count sits at offset 128, right after the 128-byte header, followed by 12-byte
        // entries of signature, offset and size; at most 4096 entries, all inside the buffer.
        var count=U32(b,128); if (count>4096 || checked(132+((Int64)count)*12)>b.Length) throw new InvalidDataException();
        for (var index=0; index<count; index=checked(index+1))
        {
            var at=checked(132+index*12);
            if (Encoding.ASCII.GetString(b,at,4)!=name) continue;
            var offset=U32(b,checked(at+4)); var size=U32(b,checked(at+8));
            // The first matching entry's data must start at or past offset 132, hold at least its
            // 8-byte type header and fit in the buffer; -1 below means the tag is absent.
            if (offset<132 || size<8 || checked((Int64)offset+size)>b.Length) throw new InvalidDataException();
            length=checked((Int32)size); return checked((Int32)offset);
        }
        length=0; return -1;
    }
    private static Double[] Trc(Byte[] b,String name)
    {
        var tag=Tag(b,name,out var length); if (tag<0) throw new InvalidDataException();
        // The result maps each 8-bit encoded channel value to a linear value.
        var type=Encoding.ASCII.GetString(b,tag,4); var curve=new Double[256];
        if (type=="curv")
        {
            // A curv tag holds an entry count at +8 and that many 16-bit entries from +12.
            var count=U32(b,checked(tag+8)); if (count>65536 || length<checked(12+((Int64)count)*2)) throw new InvalidDataException();
            for (var sample=0; sample<256; sample=checked(sample+1))
            {
                var x=sample/255.0;
                if (count==0) curve[sample]=x;
                else if (count==1)
                {
                    // One entry is a u8Fixed8 gamma: bytes 0x02 0x33 give 563/256, about 2.2.
                    var gamma=checked(b[tag+12]*256+b[tag+13])/256.0; if (gamma<=0 || gamma>16) throw new InvalidDataException();
                    curve[sample]=Math.Pow(x,gamma);
                }
                else
                {
                    // Longer tables are linearly interpolated: with 3 entries, sample 128 gives
                    // position about 1.004, so the value is about 0.4% of the way from entry 1 to
                    // entry 2.
                    var position=x*checked((Int32)count-1); var lo=checked((Int32)position); var hi=checked(Math.Min(lo+1,(Int32)count-1));
                    var a=checked(b[tag+12+lo*2]*256+b[tag+13+lo*2])/65535.0; var next=checked(b[tag+12+hi*2]*256+b[tag+13+hi*2])/65535.0;
                    curve[sample]=a+(next-a)*(position-lo);
                }
            }
        }
        else if (type=="para")
        {
            if (length<12) throw new InvalidDataException();
            // A para tag holds a 16-bit function type at +8 and s15Fixed16 parameters from +12,
            // needing 1, 3, 4, 5 or 7 of them for types 0 to 4.
            var function=checked(b[tag+8]*256+b[tag+9]); if (function>4) throw new InvalidDataException();
            var expected=new[]{1,3,4,5,7}; if (length<checked(12+expected[function]*4)) throw new InvalidDataException();
            var p=new Double[expected[function]]; for (var i=0; i<p.Length; i=checked(i+1)) p[i]=Fixed(b,checked(tag+12+i*4));
            // p[0] is the exponent and p[1] the factor on x; p[1] must be positive so the
            // threshold -p[2]/p[1] is finite.
            if (p[0]<=0 || p[0]>16 || (function>0 && p[1]<=0)) throw new InvalidDataException();
            for (var sample=0; sample<256; sample=checked(sample+1))
            {
                var x=sample/255.0; Double value;
                if (function==0) value=Math.Pow(x,p[0]);
                else if (function<=2) value=x>=-p[2]/p[1]?Math.Pow(Math.Max(0,p[1]*x+p[2]),p[0])+(function==2?p[3]:0):(function==2?p[3]:0);
                else value=x>=p[4]?Math.Pow(Math.Max(0,p[1]*x+p[2]),p[0])+(function==4?p[5]:0):(function==4?p[3]*x+p[6]:p[3]*x);
                curve[sample]=value;
            }
        }
        else throw new InvalidDataException();
        // Every entry must be finite and within [0, 4].
        foreach (var value in curve) if (Double.IsNaN(value) || Double.IsInfinity(value) || value<0 || value>4) throw new InvalidDataException();
        return curve;
    }
    private static Byte[] Profile(ColorContext context)
    {
        using (var stream=context.OpenProfileStream()) using (var output=new MemoryStream())
        {
            var chunk=new Byte[8192]; int read;
            while ((read=stream.Read(chunk,0,chunk.Length))!=0)
            {
                // Profiles are read in 8 KiB chunks and capped at 4 MiB.
                if (checked(output.Length+read)>4194304) throw new InvalidDataException();
                output.Write(chunk,0,read);
            }
            var bytes=output.ToArray();
            // Requires the 128-byte header plus tag count, a size field equal to the bytes read,
            // and the acsp signature at offset 36.
            if (bytes.Length<132 || U32(bytes,0)!=bytes.Length || Encoding.ASCII.GetString(bytes,36,4)!="acsp") throw new InvalidDataException();
            return bytes;
        }
    }
    private static Byte Encode(Double linear)
    {
        // Clamps to [0, 1], then applies the sRGB transfer curve: 0.5 gives about 0.735, stored as
        // 188.
        linear=Math.Max(0,Math.Min(1,linear));
        var encoded=linear<=0.0031308?12.92*linear:1.055*Math.Pow(linear,1/2.4)-0.055;
        return checked((Byte)Math.Max(0,Math.Min(255,Math.Round(encoded*255))));
    }
    public static BitmapSource Convert(BitmapFrame frame,ColorContext context)
    {
        var profile=Profile(context);
        // A data colour space other than RGB, or an A2B0 table, sends the frame through WPF's
        // conversion instead of the matrix path.
        if (Encoding.ASCII.GetString(profile,16,4)!="RGB " || Tag(profile,"A2B0",out _)>=0)
            return new ColorConvertedBitmap(frame,context,new ColorContext(PixelFormats.Bgra32),PixelFormats.Bgra32);
        var tags=new[]{"rXYZ","gXYZ","bXYZ"}; var matrix=new Double[9];
        for (var channel=0; channel<3; channel=checked(channel+1)) for (var axis=0; axis<3; axis=checked(axis+1))
        {
            var tag=Tag(profile,tags[channel],out var length); if (tag<0 || length<20 || Encoding.ASCII.GetString(profile,tag,4)!="XYZ ") throw new InvalidDataException();
            var value=Fixed(profile,checked(tag+8+axis*4)); if (Math.Abs(value)>8) throw new InvalidDataException();
            // Each tag's X, Y and Z fill one column, so the rows give X, Y and Z from linear red,
            // green and blue.
            matrix[checked(axis*3+channel)]=value;
        }
        var det=matrix[0]*(matrix[4]*matrix[8]-matrix[5]*matrix[7])-matrix[1]*(matrix[3]*matrix[8]-matrix[5]*matrix[6])+matrix[2]*(matrix[3]*matrix[7]-matrix[4]*matrix[6]);
        // A nearly singular matrix is rejected.
        if (Math.Abs(det)<0.00000001) throw new InvalidDataException();
        var r=Trc(profile,"rTRC"); var g=Trc(profile,"gTRC"); var blue=Trc(profile,"bTRC");
        var source=frame.Format==PixelFormats.Bgra32?(BitmapSource)frame:new FormatConvertedBitmap(frame,PixelFormats.Bgra32,null,0);
        var width=source.PixelWidth; var height=source.PixelHeight; var stride=checked(width*4);
        // Pixels are copied 64 rows at a time into row; target adds the chunk's starting row
        // offset to the pixel's byte offset inside the chunk.
        var rows=Math.Min(height,64); var row=new Byte[checked(stride*rows)]; var output=new Byte[checked(stride*height)];
        for (var y=0; y<height; )
        {
            var next=Math.Min(rows,checked(height-y)); source.CopyPixels(new Int32Rect(0,y,width,next),row,stride,0);
            for (var pixel=0; pixel<checked(width*next); pixel=checked(pixel+1))
            {
                var at=checked(pixel*4); var target=checked(y*stride+at);
                // Bytes come in B, G, R, A order, and each channel is linearised through its own
                // curve.
                var R=r[row[checked(at+2)]]; var G=g[row[checked(at+1)]]; var B=blue[row[at]];
                var x=matrix[0]*R+matrix[1]*G+matrix[2]*B; var fy=matrix[3]*R+matrix[4]*G+matrix[5]*B; var z=matrix[6]*R+matrix[7]*G+matrix[8]*B;
                // A fixed 3×3 matrix turns XYZ into three linear channels that Encode
                // sRGB-encodes; alpha is copied unchanged.
                output[checked(target+2)]=Encode(3.1338561*x-1.6168667*fy-0.4906146*z);
                output[checked(target+1)]=Encode(-0.9787684*x+1.9161415*fy+0.0334540*z);
                output[target]=Encode(0.0719453*x-0.2289914*fy+1.4052427*z);
                output[checked(target+3)]=row[checked(at+3)];
            }
            y=checked(y+next);
        }
        return BitmapSource.Create(width,height,96,96,PixelFormats.Bgra32,null,output,stride);
    }
}
