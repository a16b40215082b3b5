/*
 * Renders offscreen, with no window, on a Vulkan device that every test here shares through
 * VulkanDeviceFixture. Tests create W by H render targets or textures and draw through colour,
 * fullscreen, textured, effect or compute pipelines. They then read pixels back with
 * Rsm.DownloadTextureData and compare bytes, and Pixel indexes that readback as rows of W pixels
 * of four bytes each. EffectProgram, EffectQuad and DrawEffectQuads set up a uniform-driven effect
 * program and draw its quads in a single batch for the two effect tests.
 */
using System.Drawing;
using Silk.NET.Vulkan;
using OpenTK.Mathematics;
using TorveRia.Common;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend;

namespace ValdeZa.Tests;

public class RendererTests : IClassFixture<VulkanDeviceFixture>
{
    /// <summary>
    /// Pixel's offsets depend on W being the row length of every readback here.
    /// </summary>
    private const int W = 64, H = 32;
    private readonly VulkanDeviceFixture _gpu;

    public RendererTests(VulkanDeviceFixture gpu) => _gpu = gpu;

    /// <summary>
    /// Maps pixel coordinates, 0 to W across and 0 to H up, into clip space, so quad sizes and
    /// translations are given in pixels.
    /// </summary>
    private static Matrix4 Pixels => Matrix4.CreateOrthographicOffCenter(0, W, 0, H, -1, 1);

    /// <summary>
    /// Pixel (10, 6) starts at byte (6 * 64 + 10) * 4 = 1576 and spans red, green, blue and alpha.
    /// </summary>
    private static byte[] Pixel(byte[] rgba, int x, int y) => rgba.AsSpan((y * W + x) * 4, 4).ToArray();

    [Fact]
    public void ContextAndDeviceComeUpWithoutAWindow()
    {
        // A non-zero handle shows the logical device was created.
        Assert.NotEqual(0UL, (ulong)_gpu.Context.Device.Handle);
        Assert.False(string.IsNullOrEmpty(_gpu.Context.DeviceName));
        // No Win32 surface here: the swapchain is refused, offscreen rendering is what remains.
        _gpu.Context.SwapchainManager.EnsureSwapchain("Scene", 1, 10, 10);
    }

    [Fact]
    public void ColourQuadDrawnOffscreenReadsBack()
    {
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        // The blue clear is the background that undrawn pixels keep.
        target.Clear(0f, 0f, 1f, 1f);
        using var quads = new VkColorQuadPipeline(_gpu.Context);
        // The pipeline is built against the target's render pass, so the target has to exist
        // first.
        quads.Create(target.VkRenderPass);
        Assert.True(quads.IsValid);

        // Only the colour-quad pipeline is passed; the textured one is null.
        _gpu.DrawInto(target, quads, null, () =>
            _gpu.Rsm.DrawColorQuad(Matrix4.CreateTranslation(8, 4, 0) * Pixels, new Vector2(16, 8), Color.FromArgb(255, 255, 0, 0)));

        var rgba = _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
        // Pixel (10, 6) lies inside the 16 by 8 red quad placed at (8, 4), while (40, 20) lies
        // outside it and keeps the clear colour.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 10, 6));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 40, 20));
        target.Dispose();
    }

    [Fact]
    public void FullscreenFillWritesTheWholeColour()
    {
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        target.Clear(0f, 0f, 1f, 1f);
        using var fill = new VkFullscreenQuadPipeline(_gpu.Context);
        fill.Create(target.VkRenderPass, new Extent2D(W, H));
        Assert.True(fill.IsValid);

        // The commands are recorded by hand in a fixed order: begin the buffer, begin the target's
        // render pass, draw, end the pass, then end the buffer under the same label before reading
        // back.
        var cmd = _gpu.Context.BeginDedicatedCommands("ValdeZa.Tests");
        target.BeginRenderPass(cmd);
        // The fill colour is (1, 0, 0, 0), and a readback alpha of 0 shows it replaces the cleared
        // alpha of 1 rather than blending over it.
        fill.Draw(cmd, new Extent2D(W, H), 1f, 0f, 0f, 0f);
        target.EndRenderPass(cmd);
        _gpu.Context.EndDedicatedCommands(cmd, "ValdeZa.Tests");

        Assert.Equal(new byte[] { 255, 0, 0, 0 }, Pixel(_gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle), 30, 15));
        target.Dispose();
    }

    [Fact]
    public void MultisampledPingPongTargetDrawsAfterASwap()
    {
        // Four samples and two ping-pong buffers; the swap comes before the clear and the draw, so
        // the test covers drawing after a swap.
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H, pingPong: true, samples: 4));
        Assert.True(target.IsMultisampled);
        target.Swap();
        target.Clear(0f, 0f, 1f, 1f);
        using var quads = new VkColorQuadPipeline(_gpu.Context);
        quads.Create(target.VkRenderPass);

        _gpu.DrawInto(target, quads, null, () =>
            _gpu.Rsm.DrawColorQuad(Matrix4.CreateTranslation(8, 4, 0) * Pixels, new Vector2(16, 8), Color.FromArgb(255, 255, 0, 0)));

        // The same two pixels as in the single-sampled test must come out, read from ColorTexture
        // after the swap.
        var rgba = _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(rgba, 10, 6));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 40, 20));
        target.Dispose();
    }

    [Fact]
    public void TexturedQuadDrawnOffscreenReadsBack()
    {
        var texture = _gpu.Device.CreateTexture(new TextureDesc(2, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
        // Texel 0 is green and texel 1 is yellow, with four RGBA bytes each.
        texture.Upload(new byte[] { 0, 255, 0, 255, 255, 255, 0, 255 });
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        target.Clear(0f, 0f, 0f, 1f);
        using var textured = new VkTexturedQuadPipeline(_gpu.Context);
        textured.Create(target.VkRenderPass);

        // A full-target quad: the left half of the frame samples the green texel, the right half the yellow one.
        _gpu.DrawInto(target, null, textured, () =>
            _gpu.Rsm.DrawFullScreenQuad((int)texture.NativeHandle, Matrix4.Identity,
                new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 1), new Vector2(0, 1) }));

        // Only red, green and blue are compared; alpha is left out.
        var rgba = _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
        Assert.Equal(new byte[] { 0, 255, 0 }, Pixel(rgba, 5, 16)[..3]);
        Assert.Equal(new byte[] { 255, 255, 0 }, Pixel(rgba, 60, 16)[..3]);
        target.Dispose();
        texture.Dispose();
    }

    [Fact]
    public unsafe void BgraUploadReadsRowsAtTheGivenRowLength()
    {
        var texture = _gpu.Device.CreateTexture(new TextureDesc(2, 2, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
        // Rows of three pixels, of which the upload takes the first two.
        byte[] source = [1, 1, 1, 1, 2, 2, 2, 2, 9, 9, 9, 9, 3, 3, 3, 3, 4, 4, 4, 4, 9, 9, 9, 9];
        // fixed pins the array so its address holds for the whole upload.
        fixed (byte* data = source)
            texture.UploadBgra((nint)data, 2, 2, new PixelUploadParams(rowLength: 3));
        Assert.Equal(new byte[] { 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3, 4, 4, 4, 4 }, texture.Download());
        texture.Dispose();
    }

    [Fact]
    public void ChangingOneSamplerSettingKeepsTheOther()
    {
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        using var textured = new VkTexturedQuadPipeline(_gpu.Context);
        textured.Create(target.VkRenderPass);
        // A green and a yellow texel, nearest and clamped; the quad's u runs from 0 to uMax across the target.
        byte[] DrawnPixel(Action<ITexture> change, float uMax, int x)
        {
            // Each call makes a fresh texture, applies the one setting change and draws it over
            // the whole target. It then disposes the texture before reading red, green and blue at
            // column x of row 16.
            var texture = _gpu.Device.CreateTexture(new TextureDesc(2, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
                TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
            texture.Upload(new byte[] { 0, 255, 0, 255, 255, 255, 0, 255 });
            change(texture);
            _gpu.DrawInto(target, null, textured, () =>
                _gpu.Rsm.DrawFullScreenQuad((int)texture.NativeHandle, Matrix4.Identity,
                    new[] { new Vector2(0, 1), new Vector2(uMax, 1), new Vector2(uMax, 1), new Vector2(0, 1) }));
            texture.Dispose();
            return Pixel(_gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle), x, 16)[..3];
        }

        // u 1.27 is past the edge: clamped, it shows the yellow texel rather than the texture again.
        Assert.Equal(new byte[] { 255, 255, 0 }, DrawnPixel(t => t.SetFilter(TextureFilter.Nearest, TextureFilter.Nearest), 2, 40));
        // u 0.45 lies between the texel centres: nearest filtering shows the green texel, not a blend.
        Assert.Equal(new byte[] { 0, 255, 0 }, DrawnPixel(t => t.SetWrap(TextureWrap.ClampToEdge, TextureWrap.ClampToEdge), 1, 28));
        target.Dispose();
    }

    [Fact]
    public void OwnedTextureRectanglesReleaseTheirTextureOnDispose()
    {
        var desc = new TextureDesc(1, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge);
        // Both textures share one description; only the owned rectangles release theirs.
        var borrowed = (VkTexture)_gpu.Device.CreateTexture(desc);
        var owned = (VkTexture)_gpu.Device.CreateTexture(desc);
        // Disposing the plain rectangles leaves the texture alive, while the owned variant
        // disposes its texture along with them.
        _gpu.Device.CreateTextureRectangles(BlendModes.Normal, (int)borrowed.NativeHandle, new RectangleF(0, 0, 1, 1), new Size(1, 1)).Dispose();
        _gpu.Device.CreateOwnedTextureRectangles(BlendModes.Normal, (int)owned.NativeHandle, new RectangleF(0, 0, 1, 1), new Size(1, 1)).Dispose();
        Assert.False(borrowed.IsDisposed);
        Assert.True(owned.IsDisposed);
        borrowed.Dispose();
    }

    [Fact]
    public void QuadsOfAProgramWithoutAnMvpUniformAreDrawnUntransformed()
    {
        var texture = _gpu.Device.CreateTexture(new TextureDesc(1, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
        texture.Upload(new byte[] { 0, 255, 0, 255 });
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        target.Clear(0f, 0f, 1f, 1f);
        // A program loaded by name with no MVP uniform, so its quads reach the target in their own
        // coordinates.
        var program = (VkShaderProgram)_gpu.Device.LoadShaderProgram("NoMvp");
        program.Use();
        // The texture goes to unit 0 and the target's framebuffer is bound before drawing, because
        // these draw calls take neither as an argument.
        _gpu.Rsm.BindTexture(0, (int)texture.NativeHandle);
        _gpu.Rsm.BindFramebuffer((int)target.NativeHandle);
        try
        {
            // The unit quad shifted by half: the middle half of the target.
            _gpu.Rsm.DrawQuadPosUv(new float[16]);
            var rgba = _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
            // The centre pixel (32, 16) is green, while (2, 2) near the corner keeps the blue
            // clear.
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(rgba, 32, 16));
            Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(rgba, 2, 2));

            // v0 gives the top, v1 the left and bottom, v2 the right: the whole target.
            _gpu.Rsm.UpdateAndDrawQuad(new[] { new Vector4(-1, -1, 0, 1), new Vector4(-1, 1, 0, 1), new Vector4(1, 1, 0, 1), new Vector4(1, -1, 0, 1) }, null!);
            rgba = _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
            // After the full-target quad, the corner is green too.
            Assert.Equal(new byte[] { 0, 255, 0, 255 }, Pixel(rgba, 2, 2));
        }
        finally
        {
            // Unbinding and disposal sit in finally, so a failed assertion does not leave the
            // framebuffer and texture bound on the shared device.
            _gpu.Rsm.UnbindFramebuffer();
            _gpu.Rsm.UnbindTexture(0);
            program.Dispose();
            target.Dispose();
            texture.Dispose();
        }
    }

    /// <summary>An effect program: clip-space quads, its colour from a vec3 and a float uniform that follows it.</summary>
    private VkShaderProgram EffectProgram()
    {
        // The vertex shader passes aPosition through as the clip-space position; aTexCoord matches
        // the quad's layout but goes unused.
        const string vertex = """
            #version 450
            layout(location = 0) in vec3 aPosition;
            layout(location = 1) in vec2 aTexCoord;
            void main() { gl_Position = vec4(aPosition, 1.0); }
            """;
        // With uTint (1, 0, 0) and uLevel 1, the output is red 1, green 0, blue 1 and alpha 1,
        // which reads back as 255, 0, 255, 255.
        const string fragment = """
            #version 450
            uniform int uMatteCount;
            uniform vec3 uTint;
            uniform float uLevel;
            void main() { gl_FragColor = vec4(uTint.rg, uLevel, 1.0); }
            """;
        var program = (VkShaderProgram)_gpu.Device.CompileShaderProgram(vertex, fragment, "ShaderEffectRender");
        // A matte count above 0 sends the program's quads through the effect pipeline.
        program.SetInt("uMatteCount", 1);
        program.SetVector3("uTint", new Vector3(1, 0, 0));
        program.SetFloat("uLevel", 1f);
        return program;
    }

    /// <summary>The (x, y, z, u, v) quad of the effect pipeline over clip-space x from <paramref name="left"/> to <paramref name="right"/>.</summary>
    private static float[] EffectQuad(float left, float right) =>
        new[] { left, -1, 0, 0, 0, right, -1, 0, 1, 0, right, 1, 0, 1, 1, left, 1, 0, 0, 1 };

    /// <summary>Draws the effect program's quads into one batch on a black target and reads the target back.</summary>
    private byte[] DrawEffectQuads(params float[][] quads)
    {
        var target = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        // A black clear means any coloured pixel was drawn by the quads.
        target.Clear(0f, 0f, 0f, 1f);
        var program = EffectProgram();
        program.Use();
        _gpu.Rsm.BindFramebuffer((int)target.NativeHandle);
        try
        {
            // All draws are recorded into one batch and run together at its end.
            _gpu.Context.BeginBatchedSingleTime("ValdeZa.Tests");
            // Each quad is a separate draw within the batch.
            foreach (var quad in quads)
                _gpu.Rsm.DrawQuadPosUv(quad);
            _gpu.Context.EndBatchedSingleTime();
            // The readback comes after the batch ends, by which point its draws have run.
            return _gpu.Rsm.DownloadTextureData((int)target.ColorTexture.NativeHandle);
        }
        finally
        {
            _gpu.Rsm.UnbindFramebuffer();
            program.Dispose();
            target.Dispose();
        }
    }

    [Fact]
    public void EffectUniformAfterAVec3SitsInItsTail()
    {
        // std140 puts the float right after the vec3, at byte 28: it gives the blue channel.
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, Pixel(DrawEffectQuads(EffectQuad(-1, 1)), 32, 16));
    }

    [Fact]
    public void EffectDrawsOfOneBatchKeepTheirOwnQuads()
    {
        // The left quad covers clip x −1 to 0, which is pixels 0 to 32, and the right quad covers
        // 0 to 1. Both halves must be coloured, so each draw in the batch has to keep its own
        // vertices.
        var rgba = DrawEffectQuads(EffectQuad(-1, 0), EffectQuad(0, 1));
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, Pixel(rgba, 10, 16));
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, Pixel(rgba, 54, 16));
    }

    [Fact]
    public void ComputeDispatchFillsAStorageBuffer()
    {
        // Each group has 64 invocations, so a dispatch of 2 groups covers all 128 entries, each
        // writing 2i + 1 at its own index i.
        const string source = """
            #version 450
            layout(local_size_x = 64) in;
            layout(std430, binding = 0) buffer Data { int values[]; };
            void main() { uint i = gl_GlobalInvocationID.x; values[i] = int(i) * 2 + 1; }
            """;
        using var pipeline = _gpu.Device.CompileComputePipeline(source);
        using var buffer = _gpu.Device.CreateStorageBuffer<int>(128, 0);
        // Zeros are uploaded first, so every value checked afterwards comes from the shader.
        buffer.Update(new int[128]);
        pipeline.Bind();
        pipeline.SetStorageBuffer(0, buffer);
        pipeline.Dispatch(2, 1, 1);
        // The barrier, the drain and WaitIdle all come before Read, so the shader's writes have
        // finished.
        pipeline.MemoryBarrier();
        pipeline.DrainAsyncDispatch();
        _gpu.Device.WaitIdle();

        var values = new int[128];
        buffer.Read(values);
        Assert.Equal(Enumerable.Range(0, 128).Select(i => i * 2 + 1), values);
    }

    [Fact]
    public void ComputeDispatchesInOneFrameUseTheirOwnUniforms()
    {
        // A single group of 4 invocations writes value into entries start to start + 3.
        const string source = """
            #version 450
            layout(local_size_x = 4) in;
            layout(std430, binding = 0) buffer Data { int values[]; };
            uniform int start;
            uniform int value;
            void main() { values[start + int(gl_GlobalInvocationID.x)] = value; }
            """;
        using var pipeline = (VkComputePipeline)_gpu.Device.CompileComputePipeline(source);
        using var buffer = _gpu.Device.CreateStorageBuffer<int>(8, 0);
        buffer.Update(new int[8]);
        pipeline.Bind();
        pipeline.SetStorageBuffer(0, buffer);
        // Both dispatches are recorded into one frame, with the uniforms changed between them.
        // Each must keep the values set before it, giving 1 in entries 0 to 3 and 2 in entries 4
        // to 7.
        _gpu.Context.BeginFrameCommands();
        pipeline.Uniforms.SetInt("start", 0);
        pipeline.Uniforms.SetInt("value", 1);
        Assert.True(pipeline.DispatchInFrame(1, 1, 1));
        pipeline.Uniforms.SetInt("start", 4);
        pipeline.Uniforms.SetInt("value", 2);
        Assert.True(pipeline.DispatchInFrame(1, 1, 1));
        _gpu.Context.EndFrameCommands();
        // Waiting for all frames comes before Read, so both dispatches have finished.
        _gpu.Context.WaitForAllFrames();

        var values = new int[8];
        buffer.Read(values);
        Assert.Equal(new[] { 1, 1, 1, 1, 2, 2, 2, 2 }, values);
    }

    [Fact]
    public void ColourBufferReadbackSamplesEachMappedPoint()
    {
        var rgb = _gpu.Device.CreateTexture(new TextureDesc(2, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
        rgb.Upload(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 });
        var white = _gpu.Device.CreateTexture(new TextureDesc(2, 1, TextureFormat.RGBA8, TextureFilter.Nearest, TextureFilter.Nearest,
            TextureWrap.ClampToEdge, TextureWrap.ClampToEdge));
        white.Upload(new byte[] { 0, 0, 0, 0, 255, 255, 255, 255 });
        // u 0.25 and 0.75 are the centres of the two texels of a 2-wide texture, and v 0.5 is the
        // middle of its one row.
        var uvs = new[] { new Vector4(0.25f, 0.5f, 0, 0), new Vector4(0.75f, 0.5f, 0, 0) };
        var colours = new Vector4[2];
        var whites = new Vector4[2];

        // The count of 2 sets how many uvs are sampled; colours and whites each receive one value
        // per uv, scaled to 0 to 1.
        Assert.True(_gpu.Rsm.ComputeColorBuffer((int)rgb.NativeHandle, (int)white.NativeHandle, uvs, 2, colours, whites));

        Assert.Equal(new Vector4(1, 0, 0, 1), colours[0]);
        Assert.Equal(new Vector4(0, 0, 1, 1), colours[1]);
        // White texel 0 is all zero bytes, so it reads as Vector4.Zero, alpha included.
        Assert.Equal(Vector4.Zero, whites[0]);
        Assert.Equal(new Vector4(1, 1, 1, 1), whites[1]);
        rgb.Dispose();
        white.Dispose();
    }

    [Fact]
    public void AccumulatedCaptureFramesAverageByTheirWeights()
    {
        var red = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        red.Clear(1f, 0f, 0f, 1f);
        var blue = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        blue.Clear(0f, 0f, 1f, 1f);
        // sum is never cleared directly; clearFirst on the first call does it.
        var sum = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));

        // Mode 2 copies as is: the first frame replaces the cleared sum, the second is averaged in at half weight.
        Assert.True(_gpu.Rsm.AccumulateOffscreenFrame(red, sum, new Size(W, H), 1f, 2, clearFirst: true));
        Assert.True(_gpu.Rsm.AccumulateOffscreenFrame(blue, sum, new Size(W, H), 0.5f, 2, clearFirst: false));
        // Accumulating a target into itself is refused.
        Assert.False(_gpu.Rsm.AccumulateOffscreenFrame(sum, sum, new Size(W, H), 1f, 2, clearFirst: false));

        var rgba = _gpu.Rsm.DownloadTextureData((int)sum.ColorTexture.NativeHandle);
        var p = Pixel(rgba, 30, 15);
        // After the half-weight blend, red and blue are each about 255 / 2 = 127.5; the range
        // allows for rounding either way.
        Assert.InRange(p[0], 126, 129);
        Assert.Equal(0, p[1]);
        Assert.InRange(p[2], 126, 129);
        red.Dispose();
        blue.Dispose();
        sum.Dispose();
    }

    [Fact]
    public void TargetsFilledByBlitsAreBlittedOnward()
    {
        var red = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        red.Clear(1f, 0f, 0f, 1f);
        var first = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        var second = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        var blue = (VkRenderTarget)_gpu.Device.CreateRenderTarget(new RenderTargetDesc(W, H));
        blue.Clear(0f, 0f, 1f, 1f);

        // The first blit copies red's texture into first by handle and reports success; first then
        // goes to second, and second to blue.
        Assert.True(_gpu.Device.TryBlitTextureToTarget((int)red.ColorTexture.NativeHandle, first, BlitFilter.Nearest));
        _gpu.Device.BlitToTarget(first, second, BlitFilter.Nearest);
        _gpu.Device.BlitToTarget(second, blue, BlitFilter.Nearest);

        // Blue's clear colour is replaced by red, which shows that targets filled only by blits
        // work as blit sources.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Pixel(_gpu.Rsm.DownloadTextureData((int)blue.ColorTexture.NativeHandle), 30, 15));
        foreach (var target in new[] { red, first, second, blue })
            target.Dispose();
    }

    [Fact]
    public void DeviceLocalBufferOfNoBytesIsRefused()
    {
        // A zero-byte request returns false, while 256 bytes succeed.
        Assert.False(_gpu.Context.TryCreateDeviceLocalBuffer(0, Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit, out _, out _));
        Assert.True(_gpu.Context.TryCreateDeviceLocalBuffer(256, Silk.NET.Vulkan.BufferUsageFlags.StorageBufferBit, out var buffer, out var memory));
        // The buffer and its memory are handed back together for deferred destruction.
        _gpu.Context.DeferDestroyBuffer(buffer, memory);
    }
}
