using System;
using System.Runtime.CompilerServices;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend
{
    internal sealed partial class VkReflectionProbeBakePipeline : IDisposable
    {
        internal struct PushConstants
        {
            public Vector4 LightPos;
            public Vector4 LightMultiply;
            /// <summary>
            /// x: points in the pass; y: frame width; w: light-slot base.
            /// </summary>
            public Vector4 Extra; // x — точек в проходе, y — ширина кадра, w — база слотов света
            public Vector4 Eye;
        }
    }
}
