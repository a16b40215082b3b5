/*
 * Holds the GLSL sources for a full-screen, split-screen gamma preview, plus the lookup table its
 * fragment shader samples. UploadLuts checks four 1024-entry byte tables and interleaves them into
 * one 4096-byte RGBA array, then swaps that array in under a lock. TryGetPackedLut reads the array
 * under the same lock. IsReady is true once a table has been stored and Dispose has not been
 * called.
 */
using System.Numerics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.EXT;

namespace ValdeZa.Vulkan.VkBackend;

public sealed class VkGammaPreviewPipeline : IGammaPreviewPipeline
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Guards the swap and read of _lutPacked between UploadLuts and TryGetPackedLut.
    /// </summary>
    private readonly object _lock = new();
    private byte[] _lutPacked;
    private bool _disposed;

    /// <summary>
    /// Draws six vertices with no vertex buffer, as two triangles covering all of clip space. vUv
    /// maps -1..1 to 0..1, so (-1,-1) becomes (0,0). Its push-constant block matches the fragment
    /// stage's byte for byte.
    /// </summary>
    internal const string VertexShaderSource = """
        #version 450

        layout(push_constant) uniform PushConstants
        {
            vec2 viewportSize;
            float splitX;
            float _pad;
        } pc;

        layout(location = 0) out vec2 vUv;

        void main()
        {
            vec2 positions[6] = vec2[](
                vec2(-1.0, -1.0),
                vec2( 1.0, -1.0),
                vec2( 1.0,  1.0),
                vec2( 1.0,  1.0),
                vec2(-1.0,  1.0),
                vec2(-1.0, -1.0)
            );
            vec2 p = positions[gl_VertexIndex];
            gl_Position = vec4(p, 0.0, 1.0);
            vUv = p * 0.5 + 0.5;
        }
        """;

    /// <summary>
    /// Pixels with vUv.x below splitX show the source unchanged. The rest look up each channel in
    /// the 1D table and keep only the matching component, so src.r = 0.5 samples the middle texel
    /// and uses its r.
    /// </summary>
    internal const string FragmentShaderSource = """
        #version 450

        layout(set = 0, binding = 0) uniform sampler2D uSrc;
        layout(set = 0, binding = 1) uniform sampler1D uLut; // RGBA: r=lutR, g=lutG, b=lutB, a=lutW

        layout(push_constant) uniform PushConstants
        {
            vec2 viewportSize;
            float splitX;
            float _pad;
        } pc;

        layout(location = 0) in vec2 vUv;
        layout(location = 0) out vec4 outColor;

        void main()
        {
            vec3 src = texture(uSrc, vUv).rgb;
            if (vUv.x < pc.splitX)
            {
                outColor = vec4(src, 1.0);
            }
            else
            {
                vec4 lutR = texture(uLut, src.r);
                vec4 lutG = texture(uLut, src.g);
                vec4 lutB = texture(uLut, src.b);
                outColor = vec4(lutR.r, lutG.g, lutB.b, 1.0);
            }
        }
        """;

    public bool IsReady => _lutPacked != null && !_disposed;

    public void UploadLuts(byte[] lutR, byte[] lutG, byte[] lutB, byte[] lutW)
    {
        if (lutR == null || lutG == null || lutB == null || lutW == null) return;
        // A null or wrongly sized table returns early and keeps the previously stored tables.
        if (lutR.Length != 1024 || lutG.Length != 1024 || lutB.Length != 1024 || lutW.Length != 1024)
        {
            Logger.Warn("VkGammaPreviewPipeline.UploadLuts: expected 1024-entry LUTs.");
            return;
        }

        // Entry i fills bytes 4i..4i+3 as R, G, B, W. For example, entry 2 fills bytes 8..11.
        var packed = new byte[4096];
        for (var i = 0; i < 1024; i++)
        {
            packed[i * 4] = lutR[i];
            packed[i * 4 + 1] = lutG[i];
            packed[i * 4 + 2] = lutB[i];
            packed[i * 4 + 3] = lutW[i];
        }

        // The array is fully filled before it is published, so a reader never sees a partly
        // written table.
        lock (_lock)
        {
            _lutPacked = packed;
        }
    }

    public bool TryGetPackedLut(out byte[] packed)
    {
        lock (_lock)
        {
            packed = _lutPacked;
        }

        // False until the first successful UploadLuts.
        return packed != null;
    }

    public void Dispose()
    {
        // Only IsReady changes. TryGetPackedLut still returns the stored table.
        _disposed = true;
    }
}
