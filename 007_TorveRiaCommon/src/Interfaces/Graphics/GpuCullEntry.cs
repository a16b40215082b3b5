/*
 * Sequential record of eight 4-byte fields: a min corner plus first index, then a max corner plus
 * index count, making 32 bytes per entry.
 */
using System.Runtime.InteropServices;

namespace TorveRia.Common.Interfaces.Graphics
{
    [StructLayout(LayoutKind.Sequential)]
    public struct GpuCullEntry
    {
        public float MinX;

        public float MinY;

        public float MinZ;

        public uint FirstIndex;

        public float MaxX;

        public float MaxY;

        public float MaxZ;

        public uint IndexCount;
    }
}
