/*
 * Six-channel colour value: red, green, blue and three white channels, each stored as a float.
 * Channels converted from bytes land in 0..1. Properties and implicit operators convert to and
 * from OpenTK Vector4, System.Drawing.Color and WPF Media.Color by scaling with 255. Conversions
 * from colour types fill only RGB and leave the whites at zero, and each setter changes only its
 * own channels. Equality and hashing cover all six floats.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Xml.Linq;
using OpenTK.Mathematics;

namespace TorveRia.Common
{
    public struct LSColor : IEquatable<LSColor>
    {
        public float R;
        public float G;
        public float B;
        public float W;
        public float W1;
        public float W2;

        public LSColor(float r, float g, float b, float w = 0f, float w1 = 0f, float w2 = 0f)
        {
            R = r;
            G = g;
            B = b;
            W = w;
            W1 = w1;
            W2 = w2;
        }

        /// <summary>
        /// The vector's W component maps to channel W. Since Vector also leaves out W1 and W2, a
        /// round trip keeps R, G, B and W but loses the other two whites.
        /// </summary>
        public LSColor(Vector4 v) : this(v.X, v.Y, v.Z, v.W, 0f, 0f) { }

        /// <summary>
        /// The alpha of the Drawing colour is ignored.
        /// </summary>
        public LSColor(Color c) : this(c.R / 255f, c.G / 255f, c.B / 255f, 0f, 0f, 0f) { }

        /// <summary>RGBW-вектор.</summary>
        public readonly Vector4 Vector => new Vector4(R, G, B, W);

        /// <summary>
        /// Each channel is multiplied by 255 and cast to byte, which truncates: 0.5 gives 127.5,
        /// then 127 (7F), not 128.
        /// </summary>
        public readonly string Hex => $"#{(byte)(R * 255):X2}{(byte)(G * 255):X2}{(byte)(B * 255):X2}";

        /// <summary>
        /// W is appended as a fourth byte pair. For example, R=1, G=0, B=0, W=1 gives #FF0000FF;
        /// the last pair is white, not alpha.
        /// </summary>
        public readonly string HexWithWhite => $"#{(byte)(R * 255):X2}{(byte)(G * 255):X2}{(byte)(B * 255):X2}{(byte)(W * 255):X2}";

        public readonly string HexWithAllWhites => $"#{(byte)(R * 255):X2}{(byte)(G * 255):X2}{(byte)(B * 255):X2}{(byte)(W * 255):X2}{(byte)(W1 * 255):X2}{(byte)(W2 * 255):X2}";

        public Color RGBColor
        {
            // Alpha is always 255. The setter ignores value.A and leaves the white channels
            // untouched.
            readonly get => Color.FromArgb(255, (byte)(R * 255), (byte)(G * 255), (byte)(B * 255));
            set
            {
                R = value.R / 255f;
                G = value.G / 255f;
                B = value.B / 255f;
            }
        }

        public Vector4 RGBVector4
        {
            // The fourth component is a constant 1, not W, and the setter ignores value.W.
            readonly get => new Vector4(R, G, B, 1f);
            set
            {
                R = value.X;
                G = value.Y;
                B = value.Z;
            }
        }

        public Vector4 WwwVector
        {
            readonly get => new Vector4(W, W1, W2, 1f);
            set
            {
                W = value.X;
                W1 = value.Y;
                W2 = value.Z;
            }
        }

        public Color WColor
        {
            // W is shown as a grey with equal R, G and B bytes.
            readonly get => Color.FromArgb(255, (byte)(W * 255), (byte)(W * 255), (byte)(W * 255));
            set
            {
                // The three bytes are averaged into 0..1, since 765 is 3×255. Grey (128,128,128)
                // sums to 384, and 384/765 is about 0.502.
                W = (value.R + value.G + value.B) / 765f;
            }
        }

        public System.Windows.Media.Color MediaRGBColor
        {
            readonly get => System.Windows.Media.Color.FromRgb((byte)(R * 255), (byte)(G * 255), (byte)(B * 255));
            set
            {
                R = value.R / 255f;
                G = value.G / 255f;
                B = value.B / 255f;
            }
        }

        public System.Windows.Media.Color MediaWColor
        {
            readonly get => System.Windows.Media.Color.FromRgb((byte)(W * 255), (byte)(W * 255), (byte)(W * 255));
            set
            {
                W = (value.R + value.G + value.B) / 765f;
            }
        }

        public static implicit operator Vector4(LSColor c) => c.Vector;
        public static implicit operator LSColor(Vector4 v) => new LSColor(v);

        //Color (xml)
        public static implicit operator System.Drawing.Color(LSColor c) => c.RGBColor;
        /// <summary>
        /// Conversion goes through FromBytes, so alpha is dropped and all white channels become
        /// zero.
        /// </summary>
        public static implicit operator LSColor(System.Drawing.Color c)
             => LSColor.FromBytes(c.R, c.G, c.B);

        //From WPF
        public static implicit operator System.Windows.Media.Color(LSColor c) => c.MediaRGBColor;
        public static implicit operator LSColor(System.Windows.Media.Color c)
            => LSColor.FromMediaColor(c);

        /// <summary>
        /// Each byte is divided by 255f, so 255 maps to exactly 1 and 128 to about 0.502.
        /// </summary>
        public static LSColor FromBytes(byte r, byte g, byte b, byte w = 0, byte w1 = 0, byte w2 = 0)
        {
            return new LSColor(r / 255f, g / 255f, b / 255f, w / 255f, w1 / 255f, w2 / 255f);
        }

        public static LSColor FromMediaColor(System.Windows.Media.Color c)
        {
            return LSColor.FromBytes(c.R, c.G, c.B);
        }

        /// <summary>
        /// Each channel is compared exactly with float.Equals, which, unlike ==, treats NaN as
        /// equal to NaN.
        /// </summary>
        public readonly bool Equals(LSColor other)
        {
            return R.Equals(other.R) &&
                   G.Equals(other.G) &&
                   B.Equals(other.B) &&
                   W.Equals(other.W) &&
                   W1.Equals(other.W1) &&
                   W2.Equals(other.W2);
        }

        public readonly override bool Equals([NotNullWhen(true)] object? obj)
        {
            return obj is LSColor color && Equals(color);
        }

        public readonly override int GetHashCode()
        {
            return HashCode.Combine(R, G, B, W, W1, W2);
        }

        public static bool operator ==(LSColor left, LSColor right) => left.Equals(right);

        public static bool operator !=(LSColor left, LSColor right) => !left.Equals(right);

        /// <summary>
        /// The format uses the current culture, so the decimal separator can differ between
        /// machines.
        /// </summary>
        public readonly override string ToString() => $"RGBW({R:0.##},{G:0.##},{B:0.##},{W:0.##},{W1:0.##},{W2:0.##})";
    }
}
