/*
 * Immutable carriers for ISF shader text: ISFDataSrc holds fragment and vertex source plus a Guid,
 * and ISFDataOut pairs the output shader texts with ISFAttributes. ISFDataSrc bases equality and
 * hashing only on the two source strings, so instances with different Guids but identical sources
 * are equal and collide as dictionary or set keys.
 */
using System;

namespace ISFLibrary
{
    public class ISFDataSrc : IEquatable<ISFDataSrc>
    {
        public Guid Guid { get; }

        public bool Equals(ISFDataSrc other)
        {
            if (other == null) return false;
            if (ReferenceEquals(this, other)) return true;
            // Ordinal comparison; two null sources count as equal.
            return string.Equals(FragmentShaderSrc, other.FragmentShaderSrc) &&
                   string.Equals(VertexShaderSrc, other.VertexShaderSrc);
        }

        public override bool Equals(object obj)
        {
            if (obj is null) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact runtime type, so a derived instance is never equal to a base
            // instance through this overload.
            if (obj.GetType() != GetType()) return false;
            return Equals((ISFDataSrc) obj);
        }

        public override int GetHashCode()
        {
            // A null source contributes 0, which keeps the hash consistent with Equals treating
            // two nulls as equal. The 397 multiplier makes swapping fragment and vertex text
            // change the hash.
            return ((FragmentShaderSrc != null ? FragmentShaderSrc.GetHashCode() : 0) * 397) ^
                   (VertexShaderSrc != null ? VertexShaderSrc.GetHashCode() : 0);
        }

        public string FragmentShaderSrc { get; }
        public string VertexShaderSrc { get; }

        public ISFDataSrc(string fragmentSrc, string vertexSrc, Guid guid)
        {
            Guid = guid;
            FragmentShaderSrc = fragmentSrc;
            VertexShaderSrc = vertexSrc;
        }
    }

    public class ISFDataOut
    {
        public string FragmentShaderOut { get; }
        public string VertexShaderOut { get; }
        public ISFAttributes Attributes { get; }

        public ISFDataOut(string fragmentShaderOut, string vertexShaderOut, ISFAttributes attributes)
        {
            FragmentShaderOut = fragmentShaderOut;
            VertexShaderOut = vertexShaderOut;
            Attributes = attributes;
        }
    }
}
