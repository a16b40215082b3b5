using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using NLog;
using Buffer = Silk.NET.Vulkan.Buffer;
using PrimitiveTopology = Silk.NET.Vulkan.PrimitiveTopology;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Manages pipelines for line/triangle rendering (line list, line strip, triangle strip, triangle list).
/// Uses a streaming vertex buffer whose write offset is reset at each BeginFrame.
/// </summary>
internal sealed partial class VkLinePipeline : IDisposable
{
    private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

    // ── Streaming vertex buffer ──
    private Buffer _vertexBuffer;
    private DeviceMemory _vertexMemory;
    private unsafe void* _mappedPtr;
    private int _frameOffset;                 // current offset within the mapped region
    private int _capacityBytes;
    // A draw that does not fit into _capacityBytes is skipped; the frame's demand is
    // recorded in _frameNeededBytes so the next BeginFrame can grow the buffer
    // (up to MaxCapacityBytes).
    private int _frameNeededBytes;            // peak demand this frame, in bytes
    private const int InitialMaxVertices = 131072;
    private const int MaxCapacityBytes = 64 * 1024 * 1024; // 64 MB cap; beyond this overflow is dropped (warned)
    private const int VertexStride     = 8;  // sizeof(Vector2) — 2D vertices
    private const int VertexStride3D   = 12; // sizeof(Vector3) — 3D vertices
    private const uint PushConstantSize = 96; // mat4 (64 bytes) + vec4 color (16) + vec4 fade (16)
    // AA shape pipeline constants
    private const int VertexStrideAa = 12;    // sizeof(float) * 3 (x, y, alpha)

    // ── AA shape pipeline (triangle list with alpha attribute) ──
    private Pipeline _pipelineAaShape;
    /// <summary>
    /// AA shape pipeline variant that clears the bloom mask.
    /// Used by DrawAaTriangleList when clearBloomMask is true.
    /// </summary>
    private Pipeline _pipelineAaShapeClearBloom;
    private ShaderModule _vertModuleAa;
    private ShaderModule _fragModuleAa;

    internal const string AaVertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec4 color;
} pc;

layout(location = 0) in vec2 inPosition;
layout(location = 1) in float inAlpha;

layout(location = 0) out float vAlpha;

void main()
{
    vAlpha = inAlpha;
    gl_Position = pc.mvp * vec4(inPosition, 0.0, 1.0);
}
";

    internal const string AaFragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec4 color;
} pc;

layout(location = 0) in float vAlpha;

layout(location = 0) out vec4 outColor;

void main()
{
    outColor = vec4(pc.color.rgb, pc.color.a * clamp(vAlpha, 0.0, 1.0));
}
";

    public bool IsAaShapeValid => _pipelineAaShape.Handle != 0;

    private readonly VkContext _ctx;
    private PipelineLayout _pipelineLayout;
    private Pipeline _pipelineLineList;
    private Pipeline _pipelineLineStrip;
    private Pipeline _pipelineTriangleStrip;
    private Pipeline _pipelineTriangleList;
    private ShaderModule _vertModule;
    private ShaderModule _fragModule;
    private ShaderModule _vertModule3D;
    private Pipeline _pipelineLineList3D;
    private Pipeline _pipelineLineStrip3D;
    private Pipeline _pipelineLineList3DDepth;
    private Pipeline _pipelineLineStrip3DDepth;
    private Pipeline _pipelineLineList3DClearBloom;
    private Pipeline _pipelineLineStrip3DClearBloom;
    private Pipeline _pipelineLineList3DDepthClearBloom;
    private Pipeline _pipelineLineStrip3DDepthClearBloom;
    private Pipeline _pipelineTriangleStrip3D;
    private Pipeline _pipelineTriangleList3D;
    private Pipeline _pipelineTriangleList3DClearBloom;
    private bool _disposed;

    public bool IsValid =>
        _pipelineLineList.Handle != 0 &&
        _pipelineLineStrip.Handle != 0 &&
        _pipelineTriangleStrip.Handle != 0 &&
        _pipelineTriangleList.Handle != 0 &&
        _pipelineLineList3D.Handle != 0 &&
        _pipelineLineStrip3D.Handle != 0;

    private const string VertexShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec4 color;
    vec4 fade;
} pc;

layout(location = 0) in vec2 inPosition;

void main()
{
    gl_Position = pc.mvp * vec4(inPosition, 0.0, 1.0);
}
";

    private const string VertexShaderSource3D = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec4 color;
    vec4 fade;
} pc;

layout(location = 0) in vec3 inPosition;

void main()
{
    vec4 clip = pc.mvp * vec4(inPosition, 1.0);
    // OpenGL Z range [-w,w] -> Vulkan [0,w]
    // Y-flip is handled by the caller (pre-flipped VP matrix)
    clip.z = (clip.z + clip.w) * 0.5;
    gl_Position = clip;
}
";

    private const string FragmentShaderSource = @"#version 450

layout(push_constant) uniform PushConstants
{
    mat4 mvp;
    vec4 color;
    vec4 fade;   // x = начало затухания, y = конец, z = альфа за концом
} pc;

layout(location = 0) out vec4 outColor;

void main()
{
    vec4 c = pc.color;

    // Расстояние до камеры берём из glFragCoord.w = 1/w_clip: у перспективной
    // матрицы w_clip — это глубина в пространстве вида. У ортографической камеры
    // w_clip = 1, и затухание там не срабатывает — верно: в орто удаление камеры
    // размера объектов не меняет.
    if (pc.fade.y > pc.fade.x)
    {
        float dist = 1.0 / max(gl_FragCoord.w, 1e-6);
        float t = clamp((dist - pc.fade.x) / (pc.fade.y - pc.fade.x), 0.0, 1.0);
        c.a *= mix(1.0, pc.fade.z, t);
    }

    outColor = c;
}
";

    public VkLinePipeline(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    public unsafe void Create(RenderPass renderPass, bool hasDepth = true)
    {
        // Create can be called again, for example after a render pass change. Previous objects are
        // released first so handles are not leaked.
        Destroy();

        var sc = _ctx.ShaderCompiler;

        // ── Compile shaders ──
        var vertResult = sc.Compile(VertexShaderSource, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "line_vert");
        // On a compile failure Create returns early, leaving pipelines with handle 0. IsValid then
        // reports false and draw calls return without drawing.
        if (!vertResult.Success)
        {
            Logger.Error("VkLinePipeline: vertex shader compile failed: {Error}", vertResult.Error);
            return;
        }

        var fragResult = sc.Compile(FragmentShaderSource, ShaderStageType.FragmentShader, Array.Empty<string>(), "vulkan1.3", "line_frag");
        if (!fragResult.Success)
        {
            Logger.Error("VkLinePipeline: fragment shader compile failed: {Error}", fragResult.Error);
            return;
        }

        // ── Create shader modules ──
        _vertModule = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult.Spirv);
        _fragModule = _ctx.ShaderModuleFactory.CreateShaderModule(fragResult.Spirv);

        // ── Allocate vertex buffer first so pipeline can reference it ──
        // Start at 1.5 MB and let GrowVertexBuffer() grow up to MaxCapacityBytes
        // when a frame's demand exceeds the current capacity.
        CreateVertexBuffer(192 * 1024 * VertexStride);

        // ── Create pipeline layout ──
        var pushConstantRange = new PushConstantRange
        {
            StageFlags = ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            Offset = 0,
            Size = PushConstantSize
        };

        var layoutInfo = new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo,
            PushConstantRangeCount = 1,
            PPushConstantRanges = &pushConstantRange
        };

        fixed (PipelineLayout* pLayout = &_pipelineLayout)
        {
            var result = _ctx.Api.CreatePipelineLayout(_ctx.Device, &layoutInfo, null, pLayout);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create line pipeline layout: {result}");
        }

        // ── Create 4 pipelines (same vertex attributes, different topology) ──
        // Corresponds to OpenGL modes: LINES, LINE_STRIP, TRIANGLE_STRIP, TRIANGLES
        _pipelineLineList    = CreatePipelineForTopology(renderPass, PrimitiveTopology.LineList);
        _pipelineLineStrip   = CreatePipelineForTopology(renderPass, PrimitiveTopology.LineStrip);
        _pipelineTriangleStrip = CreatePipelineForTopology(renderPass, PrimitiveTopology.TriangleStrip);
        _pipelineTriangleList  = CreatePipelineForTopology(renderPass, PrimitiveTopology.TriangleList);

        // ── 3D pipelines (no depth test, for OpenGL nested-render parity) ──
        var vertResult3D = sc.Compile(VertexShaderSource3D, ShaderStageType.VertexShader, Array.Empty<string>(), "vulkan1.3", "line_vert3d");
        if (!vertResult3D.Success)
        {
            Logger.Error("VkLinePipeline: 3D vertex shader compile failed: {Error}", vertResult3D.Error);
            // An early return here leaves the 3D pipelines unset, so IsValid is false even though
            // the 2D pipelines exist.
            return;
        }
        _vertModule3D = _ctx.ShaderModuleFactory.CreateShaderModule(vertResult3D.Spirv);

        _pipelineLineList3D  = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineList, depthTest: false);
        _pipelineLineStrip3D = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineStrip, depthTest: false);
        _pipelineTriangleStrip3D = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.TriangleStrip, depthTest: false);
        _pipelineTriangleList3D  = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.TriangleList, depthTest: false);

        // ClearsBloomMask variants — cut through the bloom mask (A=0).
        _pipelineTriangleList3DClearBloom = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.TriangleList, depthTest: false, clearsBloomMask: true);
        _pipelineLineList3DClearBloom  = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineList, depthTest: false, clearsBloomMask: true);
        _pipelineLineStrip3DClearBloom = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineStrip, depthTest: false, clearsBloomMask: true);

        // Depth-tested variants, created only when the render pass has a depth attachment;
        // a pipeline with depthTestEnable would be invalid otherwise.
        if (hasDepth)
        {
            _pipelineLineList3DDepth  = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineList, depthTest: true);
            _pipelineLineStrip3DDepth = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineStrip, depthTest: true);
            _pipelineLineList3DDepthClearBloom  = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineList, depthTest: true, clearsBloomMask: true);
            _pipelineLineStrip3DDepthClearBloom = CreatePipelineForTopology3D(renderPass, PrimitiveTopology.LineStrip, depthTest: true, clearsBloomMask: true);
        }

        // ── AA shape pipeline (per-vertex alpha for bloom-proof anti-aliased shapes) ──
        CreateAaShapePipeline(renderPass);
    }



    private unsafe void CreateVertexBuffer(int sizeBytes)
    {
        _capacityBytes = sizeBytes;
        ulong bufferSize = (ulong)sizeBytes;

        var bufferInfo = new BufferCreateInfo
        {
            SType = StructureType.BufferCreateInfo,
            Size = bufferSize,
            Usage = BufferUsageFlags.VertexBufferBit,
            SharingMode = SharingMode.Exclusive
        };

        fixed (Buffer* pBuffer = &_vertexBuffer)
        {
            var result = _ctx.Api.CreateBuffer(_ctx.Device, &bufferInfo, null, pBuffer);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to create line vertex buffer: {result}");
        }

        _ctx.Api.GetBufferMemoryRequirements(_ctx.Device, _vertexBuffer, out var memReqs);

        var memAllocInfo = new MemoryAllocateInfo
        {
            SType = StructureType.MemoryAllocateInfo,
            AllocationSize = memReqs.Size,
            MemoryTypeIndex = FindMemoryType(memReqs.MemoryTypeBits,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit)
        };

        fixed (DeviceMemory* pMemory = &_vertexMemory)
        {
            var result = _ctx.Api.AllocateMemory(_ctx.Device, &memAllocInfo, null, pMemory);
            if (result != Result.Success)
                throw new InvalidOperationException($"Failed to allocate line vertex memory: {result}");
        }

        // Memory is bound at offset 0, and the whole buffer is mapped once and kept mapped until
        // it is replaced or destroyed.
        _ctx.Api.BindBufferMemory(_ctx.Device, _vertexBuffer, _vertexMemory, 0);
        _ctx.TrackBinding(_vertexBuffer.Handle, _vertexMemory.Handle, memReqs.Size, false, "VkLinePipeline._vertexBuffer");

        // Map the buffer persistently
        void* mapped;
        _ctx.Api.MapMemory(_ctx.Device, _vertexMemory, 0, bufferSize, 0, &mapped);
        _mappedPtr = mapped;
    }

    private unsafe void GrowVertexBuffer(int neededBytes)
    {
        // Geometric regrowth: double until the demand fits, capped at MaxCapacityBytes.
        // Called from BeginFrame() when the previous frame overflowed the mapped
        // region (_frameNeededBytes > _capacityBytes); the old buffer's destruction is deferred.
        int cap = _capacityBytes > 0 ? _capacityBytes : (192 * 1024 * VertexStride);
        while (cap < neededBytes && cap < MaxCapacityBytes) cap *= 2;
        if (cap > MaxCapacityBytes)
            cap = MaxCapacityBytes;
        // Demand above the cap is only logged. Draws that still do not fit after growth keep being
        // dropped in DrawInternal and DrawAaTriangleList.
        if (neededBytes > cap)
            Logger.Warn("VkLinePipeline: line vertex demand {NeededBytes} B exceeds {Cap} B cap; excess lines dropped", neededBytes, MaxCapacityBytes);
        // There is no reallocation when capacity would not increase, including when it is already
        // at the cap.
        if (cap <= _capacityBytes) return;

        // The old memory is unmapped before its buffer is handed to deferred destruction.
        // Destruction is deferred, not immediate, because command buffers from earlier frames may
        // still reference the old buffer.
        if (_mappedPtr != null && _vertexMemory.Handle != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _vertexMemory);
            _mappedPtr = null;
        }
        if (_vertexBuffer.Handle != 0 || _vertexMemory.Handle != 0)
        {
            _ctx.DeferDestroyBuffer(_vertexBuffer, _vertexMemory);
            _vertexBuffer = default;
            _vertexMemory = default;
        }

        // CreateVertexBuffer resets _capacityBytes and _mappedPtr to the new allocation.
        CreateVertexBuffer(cap);
        Logger.Info("VkLinePipeline: grew line vertex buffer to {Cap} B", cap);
    }

    private uint FindMemoryType(uint typeFilter, MemoryPropertyFlags properties)
    {
        _ctx.Api.GetPhysicalDeviceMemoryProperties(_ctx.PhysicalDevice, out var memProps);
        for (uint i = 0; i < memProps.MemoryTypeCount; i++)
        {
            // Returns the first type that is allowed by the buffer's mask and that has all
            // requested property flags.
            if ((typeFilter & (1u << (int)i)) != 0 &&
                (memProps.MemoryTypes[(int)i].PropertyFlags & properties) == properties)
            {
                return i;
            }
        }
        throw new InvalidOperationException("Failed to find suitable memory type for line vertex buffer");
    }

    /// <summary>
    /// Draw line segments from an interleaved array of [x, y, x, y, ...] coordinates.
    /// </summary>
    public void DrawLines(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth = 1f)
    {
        DrawInternal(cmd, _pipelineLineList, mvp, color, vertices, vertexCount, lineWidth: lineWidth);
    }

    /// <summary>
    /// Draw a continuous line strip from an interleaved array of [x, y, x, y, ...] coordinates.
    /// </summary>
    public void DrawLineStrip(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth = 1f)
    {
        DrawInternal(cmd, _pipelineLineStrip, mvp, color, vertices, vertexCount, lineWidth: lineWidth);
    }

    /// <summary>
    /// Draw a triangle strip from an interleaved array of [x, y, x, y, ...] coordinates.
    /// </summary>
    public void DrawTriangleStrip(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount)
    {
        DrawInternal(cmd, _pipelineTriangleStrip, mvp, color, vertices, vertexCount);
    }

    /// <summary>
    /// Draw a triangle list (3 vertices per triangle) from an interleaved array of [x, y, x, y, ...] coordinates.
    /// </summary>
    public void DrawTriangleList(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount)
    {
        DrawInternal(cmd, _pipelineTriangleList, mvp, color, vertices, vertexCount);
    }

    /// <summary>
    /// Draw 3D line segments from an interleaved array of [x, y, z, x, y, z, ...] coordinates.
    /// Uses the overlay style.
    /// </summary>
    public void DrawLines3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth = 1f)
    {
        DrawLines3D(cmd, mvp, color, vertices, vertexCount, lineWidth, LineDrawStyle.Overlay);
    }

    /// <summary>
    /// 3D-линии с явным <see cref="LineDrawStyle"/>: depth-test вариант пайплайна линий
    /// для штрихов с тестом глубины, clear-bloom вариант для «вырезающих» штрихов.
    /// </summary>
    public void DrawLines3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth, LineDrawStyle style)
    {
        var pipeline = PickLinePipeline3D(style, _pipelineLineList3D, _pipelineLineList3DDepth,
            _pipelineLineList3DClearBloom, _pipelineLineList3DDepthClearBloom);
        DrawInternal(cmd, pipeline, mvp, color, vertices, vertexCount, stride: VertexStride3D, lineWidth: lineWidth, style: style);
    }

    /// <summary>
    /// Draw 3D continuous line strip from an interleaved array of [x, y, z, x, y, z, ...] coordinates.
    /// </summary>
    public void DrawLineStrip3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth = 1f)
    {
        DrawLineStrip3D(cmd, mvp, color, vertices, vertexCount, lineWidth, LineDrawStyle.Overlay);
    }

    /// <summary>
    /// 3D line strip с явным <see cref="LineDrawStyle"/> (аналог <see cref="DrawLines3D(CommandBuffer,Matrix4,Color,float[],int,float,LineDrawStyle)"/>).
    /// </summary>
    public void DrawLineStrip3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, float lineWidth, LineDrawStyle style)
    {
        var pipeline = PickLinePipeline3D(style, _pipelineLineStrip3D, _pipelineLineStrip3DDepth,
            _pipelineLineStrip3DClearBloom, _pipelineLineStrip3DDepthClearBloom);
        DrawInternal(cmd, pipeline, mvp, color, vertices, vertexCount, stride: VertexStride3D, lineWidth: lineWidth, style: style);
    }

    /// <summary>Подбор пайплайна 3D-линий по стилю: сначала clear-bloom (с тестом глубины,
    /// если он запрошен), затем depth-вариант (или обычный, если его нет).</summary>
    private static Pipeline PickLinePipeline3D(LineDrawStyle style, Pipeline plain, Pipeline depth,
        Pipeline clearBloom, Pipeline depthClearBloom)
    {
        // A clear-bloom request falls back to the non-depth clear-bloom pipeline when the depth
        // one is absent. If no clear-bloom pipeline exists at all, it falls through to the normal
        // depth or plain choice.
        if (style.ClearsBloomMask)
        {
            if (style.DepthTest && depthClearBloom.Handle != 0) return depthClearBloom;
            if (clearBloom.Handle != 0) return clearBloom;
        }

        return style.DepthTest && depth.Handle != 0 ? depth : plain;
    }

    /// <summary>
    /// Draw 3D triangle strip from an interleaved array of [x, y, z, x, y, z, ...] coordinates.
    /// </summary>
    public void DrawTriangleStrip3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount)
    {
        DrawInternal(cmd, _pipelineTriangleStrip3D, mvp, color, vertices, vertexCount, stride: VertexStride3D);
    }

    private unsafe void DrawInternal(CommandBuffer cmd, Pipeline pipeline, Matrix4 mvp, Color color, float[] vertices, int vertexCount, int stride = 8, float lineWidth = 1f, LineDrawStyle style = default)
    {
        // Draws are silently ignored when Create has not succeeded, or when the pipeline handle
        // passed in is 0.
        if (pipeline.Handle == 0 || _vertexBuffer.Handle == 0 || _capacityBytes <= 0) return;
        if (vertices == null || vertexCount <= 0) return;

        // Byte size of this draw in the streaming buffer: vertexCount times the stride. Example:
        // 100 3D vertices at stride 12 take 1200 bytes, so the next draw starts 1200 bytes further
        // on.
        int byteSize = vertexCount * stride;
        // A draw is all or nothing. If it does not fit, nothing is written, but the frame's peak
        // demand is recorded so BeginFrame can grow the buffer before the next frame's draws.
        if (_frameOffset + byteSize > _capacityBytes)
        {
            // Remember how much room this frame actually needs so the next
            // BeginFrame can grow the buffer.
            _frameNeededBytes = Math.Max(_frameNeededBytes, _frameOffset + byteSize);
            return; // cap reached — this draw is dropped for this frame
        }

        // ── Write vertices into the persistent mapped buffer ──
        // The buffer is HostVisible|HostCoherent (no explicit flush needed), and each
        // draw binds a different _frameOffset.
        fixed (float* pVert = vertices)
        {
            Unsafe.CopyBlock((byte*)_mappedPtr + _frameOffset, pVert, (uint)byteSize);
        }

        var vk = _ctx.Api;

        // ── Bind pipeline + vertex buffer at per-frame offset ──
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline);
        // Wide lines only where the device supports them; otherwise width 1.
        vk.CmdSetLineWidth(cmd, _ctx.WideLinesSupported ? lineWidth : 1f);
        ulong offset = (ulong)_frameOffset;
        fixed (Buffer* pBuffer = &_vertexBuffer)
        {
            vk.CmdBindVertexBuffers(cmd, 0, 1, pBuffer, &offset);
        }
        // Advance only after the bind has captured the old offset, so each draw in the frame reads
        // its own slice and later writes never overlap it.
        _frameOffset += byteSize;

        // ── Push MVP + color + fade ──
        byte* pushData = stackalloc byte[(int)PushConstantSize];
        // The push block matches the shader's PushConstants layout: mvp at bytes 0..63, color at
        // 64..79 and fade at 80..95, 96 bytes in all. Changing any offset here also requires
        // changing the GLSL blocks and PushConstantSize.
        Unsafe.CopyBlock(pushData, &mvp, 64);
        float* colorPtr = (float*)(pushData + 64);
        // Color bytes 0..255 are scaled to 0..1 floats. For example, A = 128 becomes about 0.502.
        colorPtr[0] = color.R / 255f;
        colorPtr[1] = color.G / 255f;
        colorPtr[2] = color.B / 255f;
        colorPtr[3] = color.A / 255f;

        // фэйдинг: стиль без затухания даёт fade.x = fade.y = 0,
        // и фрагмент-шейдер затухание пропускает.
        float* fadePtr = (float*)(pushData + 80);
        // With no fade, start = end = 0. The fragment shader's fade.y > fade.x test then fails, so
        // no fade is applied, and far alpha 1 leaves the color unchanged either way.
        bool fades = style.HasFade;
        fadePtr[0] = fades ? style.FadeStart : 0f;
        fadePtr[1] = fades ? style.FadeEnd : 0f;
        fadePtr[2] = fades ? style.FarAlpha : 1f;
        fadePtr[3] = 0f;

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit, 0, PushConstantSize, pushData);

        vk.CmdDraw(cmd, (uint)vertexCount, 1, 0, 0);
        _ctx.TrackDrawCall(vertexCount, 1);
    }

    /// <summary>
    /// Draw 3D triangle list from an interleaved array of [x, y, z, x, y, z, ...] coordinates.
    /// </summary>
    public void DrawTriangleList3D(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount, bool clearsBloomMask = false)
    {
        // If the clear-bloom pipeline was not created, the normal triangle list pipeline is used
        // instead.
        var pipeline = clearsBloomMask && _pipelineTriangleList3DClearBloom.Handle != 0
            ? _pipelineTriangleList3DClearBloom
            : _pipelineTriangleList3D;
        DrawInternal(cmd, pipeline, mvp, color, vertices, vertexCount, stride: VertexStride3D);
    }

    public unsafe void Destroy()
    {
        DestroyAaShape();

        // The buffer and memory go through deferred destruction, while pipelines, the layout and
        // shader modules are destroyed at once.
        if (_mappedPtr != null && _vertexMemory.Handle != 0)
        {
            _ctx.Api.UnmapMemory(_ctx.Device, _vertexMemory);
            _mappedPtr = null;
        }
        if (_vertexBuffer.Handle != 0 || _vertexMemory.Handle != 0)
        {
            _ctx.DeferDestroyBuffer(_vertexBuffer, _vertexMemory);
            _vertexBuffer = default;
            _vertexMemory = default;
        }

        if (_pipelineLineList.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineList, null);
            _pipelineLineList = default;
        }
        if (_pipelineLineStrip.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineStrip, null);
            _pipelineLineStrip = default;
        }
        if (_pipelineTriangleStrip.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineTriangleStrip, null);
            _pipelineTriangleStrip = default;
        }
        if (_pipelineTriangleList.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineTriangleList, null);
            _pipelineTriangleList = default;
        }
        if (_pipelineLineList3D.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineList3D, null);
            _pipelineLineList3D = default;
        }
        if (_pipelineLineStrip3D.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineStrip3D, null);
            _pipelineLineStrip3D = default;
        }
        if (_pipelineLineList3DDepth.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineList3DDepth, null);
            _pipelineLineList3DDepth = default;
        }
        if (_pipelineLineStrip3DDepth.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineStrip3DDepth, null);
            _pipelineLineStrip3DDepth = default;
        }
        if (_pipelineLineList3DClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineList3DClearBloom, null);
            _pipelineLineList3DClearBloom = default;
        }
        if (_pipelineLineStrip3DClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineStrip3DClearBloom, null);
            _pipelineLineStrip3DClearBloom = default;
        }
        if (_pipelineLineList3DDepthClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineList3DDepthClearBloom, null);
            _pipelineLineList3DDepthClearBloom = default;
        }
        if (_pipelineLineStrip3DDepthClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineLineStrip3DDepthClearBloom, null);
            _pipelineLineStrip3DDepthClearBloom = default;
        }
        if (_pipelineTriangleStrip3D.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineTriangleStrip3D, null);
            _pipelineTriangleStrip3D = default;
        }
        if (_pipelineTriangleList3D.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineTriangleList3D, null);
            _pipelineTriangleList3D = default;
        }
        if (_pipelineTriangleList3DClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineTriangleList3DClearBloom, null);
            _pipelineTriangleList3DClearBloom = default;
        }
        if (_pipelineLayout.Handle != 0)
        {
            _ctx.Api.DestroyPipelineLayout(_ctx.Device, _pipelineLayout, null);
            _pipelineLayout = default;
        }
        if (_vertModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule, null);
            _vertModule = default;
        }
        if (_vertModule3D.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModule3D, null);
            _vertModule3D = default;
        }
        if (_fragModule.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModule, null);
            _fragModule = default;
        }
    }

    public void Dispose()
    {
        // Guarded so a second Dispose does nothing. Setting the flag also makes VariantFor return
        // null from this point on.
        if (_disposed) return;
        _disposed = true;
        // Variants are independent VkLinePipeline instances with their own buffers, so each must
        // be disposed separately.
        DisposePassVariants();
        Destroy();
    }

    // ── AA shape pipeline implementation ──

    public unsafe void DrawAaTriangleList(CommandBuffer cmd, Matrix4 mvp, Color color, float[] vertices, int vertexCount,
        bool clearBloomMask = false)
    {
        var pipeline = clearBloomMask && _pipelineAaShapeClearBloom.Handle != 0
            ? _pipelineAaShapeClearBloom
            : _pipelineAaShape;
        // The same streaming buffer and frame offset are shared with the other draws. Vertices use
        // 12 bytes each, holding x, y and alpha.
        if (pipeline.Handle == 0 || _vertexBuffer.Handle == 0 || _capacityBytes <= 0) return;
        if (vertices == null || vertexCount <= 0) return;

        int byteSize = vertexCount * VertexStrideAa;
        if (_frameOffset + byteSize > _capacityBytes)
        {
            _frameNeededBytes = Math.Max(_frameNeededBytes, _frameOffset + byteSize);
            return;
        }

        fixed (float* pVert = vertices)
        {
            Unsafe.CopyBlock((byte*)_mappedPtr + _frameOffset, pVert, (uint)byteSize);
        }

        var vk = _ctx.Api;
        vk.CmdBindPipeline(cmd, PipelineBindPoint.Graphics, pipeline);

        ulong offset = (ulong)_frameOffset;
        fixed (Buffer* pBuffer = &_vertexBuffer)
        {
            vk.CmdBindVertexBuffers(cmd, 0, 1, pBuffer, &offset);
        }
        _frameOffset += byteSize;

        byte* pushData = stackalloc byte[(int)PushConstantSize];
        Unsafe.CopyBlock(pushData, &mvp, 64);
        float* colorPtr = (float*)(pushData + 64);
        colorPtr[0] = color.R / 255f;
        colorPtr[1] = color.G / 255f;
        colorPtr[2] = color.B / 255f;
        colorPtr[3] = color.A / 255f;

        // fade = 0, так что на фрагмент не включается перспективное затухание дальних фигур.
        float* fadePtr = (float*)(pushData + 80);
        // fade.x = fade.y = 0, so the fade branch is skipped if the shader checks for it.
        fadePtr[0] = 0f; fadePtr[1] = 0f; fadePtr[2] = 1f; fadePtr[3] = 0f;

        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.VertexBit | ShaderStageFlags.FragmentBit,
            0, PushConstantSize, pushData);

        vk.CmdDraw(cmd, (uint)vertexCount, 1, 0, 0);
        _ctx.TrackDrawCall(vertexCount, 1);
    }

    private unsafe void DestroyAaShape()
    {
        if (_pipelineAaShape.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineAaShape, null);
            _pipelineAaShape = default;
        }
        if (_pipelineAaShapeClearBloom.Handle != 0)
        {
            _ctx.Api.DestroyPipeline(_ctx.Device, _pipelineAaShapeClearBloom, null);
            _pipelineAaShapeClearBloom = default;
        }
        if (_vertModuleAa.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _vertModuleAa, null);
            _vertModuleAa = default;
        }
        if (_fragModuleAa.Handle != 0)
        {
            _ctx.Api.DestroyShaderModule(_ctx.Device, _fragModuleAa, null);
            _fragModuleAa = default;
        }
    }

    /// <summary>
    /// Prepares per-frame buffer state. Call this at the start of each render frame (BeginFrame).
    /// </summary>
    public void BeginFrame()
    {
        // The previous frame's vertices overflowed the mapped region: grow the
        // buffer before this frame's draws are written.
        if (_frameNeededBytes > _capacityBytes)
            GrowVertexBuffer(_frameNeededBytes);
        // Each frame reuses the buffer from offset 0. This relies on the previous frame's GPU
        // reads of the buffer having finished by this point.
        _frameOffset = 0;
        _frameNeededBytes = 0;
        // Variants own separate buffers, so they are reset and grown in step with the owner.
        BeginFramePassVariants();
    }

    // ── Per-render-pass pipeline variants (offscreen render targets) ────────
    // A pipeline must be compatible with the render pass it is used with. VariantFor
    // creates a twin pipeline against the target's own render pass and memoizes it per
    // (color format, has-depth) shape.
    private System.Collections.Generic.Dictionary<int, VkLinePipeline> _passVariants;

    // Packs the pass shape into a dictionary key: colour format plus a has-depth bit.
    internal static int PassShapeKey(int colorFormat, bool hasDepth)
        => (colorFormat << 1) | (hasDepth ? 1 : 0);

    // Can VariantFor build a twin for this target shape? Multisampled targets and targets
    // with a second colour attachment are not supported.
    internal static bool SupportsPassVariant(bool isMultisampled, bool hasSecondColor)
        => !isMultisampled && !hasSecondColor;

    /// <summary>
    /// The line pipeline matching <paramref name="target"/>'s render pass: a cached twin
    /// created against the target's own pass. A null result means no twin is available
    /// and the caller must skip drawing.
    /// </summary>
    internal VkLinePipeline VariantFor(VkRenderTarget target)
    {
        // target==null and a disposed owner both → null (caller skips drawing).
        if (target == null || _disposed) return null;
        // A twin cannot be built without the target's render pass.
        if (target.VkRenderPass.Handle == 0) return null;
        if (!SupportsPassVariant(target.IsMultisampled, target.SecondColorTexture != null)) return null;

        bool hasDepth = target.HasDepthAttachment;
        int key = PassShapeKey((int)target.ColorFormat, hasDepth);
        _passVariants ??= new System.Collections.Generic.Dictionary<int, VkLinePipeline>();
        // A stored null is returned as it is, so a failed shape is never rebuilt while this
        // instance lives.
        if (_passVariants.TryGetValue(key, out var cached)) return cached; // may be null (cached failure)

        VkLinePipeline variant = null;
        try
        {
            variant = new VkLinePipeline(_ctx);
            variant.Create(target.VkRenderPass, hasDepth);
            // Create can return early after logging, leaving handles at 0, so validity is checked
            // explicitly rather than relying on an exception.
            if (!variant.IsValid)
            {
                Logger.Warn("VkLinePipeline: offscreen variant invalid (format={Format}, depth={Depth})", target.ColorFormat, hasDepth);
                variant.Dispose();
                variant = null;
            }
            else
            {
                Logger.Info("VkLinePipeline: offscreen variant created (format={Format}, depth={Depth})", target.ColorFormat, hasDepth);
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkLinePipeline: offscreen variant creation failed");
            variant?.Dispose();
            variant = null;
        }
        // Cached even on failure, so creation is not retried on every draw.
        _passVariants[key] = variant;
        return variant;
    }

    internal int PassVariantCount => _passVariants?.Count ?? 0;

    /// <summary>Keep variants' per-frame staging aligned with the owner's (called from BeginFrame).</summary>
    private void BeginFramePassVariants()
    {
        if (_passVariants == null) return;
        foreach (var variant in _passVariants.Values)
            variant?.BeginFrame();
    }

    private void DisposePassVariants()
    {
        if (_passVariants == null) return;
        foreach (var variant in _passVariants.Values)
            variant?.Dispose();
        _passVariants = null;
    }
}
