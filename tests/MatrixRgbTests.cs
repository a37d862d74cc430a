/*
 * Builds in memory an ICC profile with one parametric rTRC tag, calls the private static
 * MatrixRgb.Trc of ImageCodec.exe by reflection, and checks two entries of the curve it returns.
 * Function type 4 gives (aX+b)^g+e for X at or above d, and cX+f below it. Entry 51 is X = 0.2,
 * below 0.5, so 0.5 × 0.2 = 0.1. Entry 255 is X = 1, so 1 + 0.25 = 1.25.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using NUnit.Framework;

namespace MideRio.Tests
{
    // ImageCodec needs WPF to run; its tone curves are plain arithmetic on the profile's bytes.
    public class MatrixRgbTests
    {
        [Test]
        public void ParametricCurveFunction4AddsEAboveDAndIsLinearBelow()
        {
            // One tag, rTRC: parametricCurveType function 4 with g=1 a=1 b=0 c=0.5 d=0.5 e=0.25 f=0.
            var profile = new byte[132 + 12 + 12 + 7 * 4];
            Put(profile, 128, 1);
            Encoding.ASCII.GetBytes("rTRC").CopyTo(profile, 132);
            Put(profile, 136, 144);
            Put(profile, 140, 12 + 7 * 4);
            Encoding.ASCII.GetBytes("para").CopyTo(profile, 144);
            profile[153] = 4;
            var parameters = new[] { 1, 1, 0, 0.5, 0.5, 0.25, 0 };
            // s15Fixed16 values are the number times 65536, written big-endian by Put, so 0.25
            // becomes 16384.
            for (var i = 0; i < parameters.Length; i++) Put(profile, 156 + i * 4, (uint)(parameters[i] * 65536));

            var trc = Assembly.LoadFrom(Path.Combine(Programs.Bin, "ImageCodec.exe")).GetType("MatrixRgb")
                .GetMethod("Trc", BindingFlags.NonPublic | BindingFlags.Static);
            var curve = (double[])trc.Invoke(null, new object[] { profile, "rTRC" });
            Assert.That(curve[51], Is.EqualTo(0.1).Within(1e-9));
            Assert.That(curve[255], Is.EqualTo(1.25).Within(1e-9));
        }

        private static void Put(byte[] bytes, int at, uint value)
        {
            bytes[at] = (byte)(value >> 24);
            bytes[at + 1] = (byte)(value >> 16);
            bytes[at + 2] = (byte)(value >> 8);
            bytes[at + 3] = (byte)value;
        }
    }
}
