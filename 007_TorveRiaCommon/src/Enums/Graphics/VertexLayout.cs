/*
 * Describes how vertices sit in a buffer. VertexLayout pairs the byte stride between consecutive
 * vertices with one VertexAttribute per shader input. Each attribute gives its location, component
 * count, byte offset within the vertex, element type, and whether its values are normalized.
 */
namespace TorveRia.Common.Enums.Graphics
{
    public readonly struct VertexAttribute
    {
        public readonly int Location;      // (0,1,2,...)
        public readonly int Components;    // 1..4   (e.g. vec2 => 2, vec3 => 3)
        public readonly int OffsetBytes;   // stride offset inside vertex
        public readonly VertexAttribType Type;
        public readonly bool Normalized;

        public VertexAttribute(int location, int components, int offsetBytes, VertexAttribType type, bool normalized = false)
        {
            Location = location;
            Components = components;
            OffsetBytes = offsetBytes;
            Type = type;
            Normalized = normalized;
        }
    }

    public struct VertexLayout
    {
        public VertexAttribute[] Attributes;
        public int StrideBytes;

        public VertexLayout(int strideBytes, params VertexAttribute[] attributes)
        {
            StrideBytes = strideBytes;
            Attributes = attributes;
        }
    }
}
