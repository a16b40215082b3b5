using System;
using System.Collections.Generic;
using TorveRia.Common.Enums;
using TorveRia.Common.Enums.Graphics;
using OpenTK.Mathematics;
using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics
{
    //----------------------------------------------------------------------------------------------------
    public interface IGraphicsDevice : IDisposable
    {
        /// <summary>
        /// A handle to the context current on the calling thread; pass it to
        /// CleanupContextResources when that context goes away.
        /// </summary>
        IntPtr CurrentContextHandle { get; }
        void CleanupContextResources(IntPtr contextHandle);
        
        ITexture             CreateTexture(TextureDesc desc);
        IRenderTarget        CreateRenderTarget(RenderTargetDesc desc);
        IMsaaTarget          CreateMsaaTarget(int width, int height, int samples);

        IVertexBuffer<T>     CreateVertexBuffer<T>(VertexLayout layout, BufferUsage usage) where T : unmanaged;
        IIndexBuffer         CreateIndexBuffer(BufferUsage usage);
        IStorageBuffer<T>    CreateStorageBuffer<T>(int capacity, int bindingIndex) where T : unmanaged;
        IUniformBuffer       CreateUniformBuffer(int sizeBytes);
        IMappedBuffer        CreateMappedBuffer(int sizeBytes);
        IPixelReader         CreatePixelReader(int width, int height, PixelReadFormat format);
        
        IDoubleBufferedTexture CreateDoubleBufferedTexture(System.Drawing.Size size, ResampleMode resampleMode);
        /// <summary>
        /// The plain form borrows the texture handle; the owned form takes it over, so callers must
        /// not release it themselves.
        /// </summary>
        ITextureRectangles CreateTextureRectangles(BlendModes mode, int textureHandle,
            RectangleF normalizedRectangle, System.Drawing.Size textureSize);
        ITextureRectangles CreateOwnedTextureRectangles(BlendModes mode, int textureHandle,
            RectangleF normalizedRectangle, System.Drawing.Size textureSize);
        
        IShaderProgram       LoadShaderProgram(string shaderName);
        IComputePipeline     LoadComputePipeline(string shaderName);
        IShaderProgram       CompileShaderProgram(string vertexSource, string fragmentSource, string? name = null);
        IComputePipeline     CompileComputePipeline(string computeSource);
        ITexture3D           CreateNoiseTexture3D(int width, int height, int depth);
        ITexture3D           CreateTexture3D(int width, int height, int depth, float[] data);
        ITextPrinter         CreateTextPrinter(System.Drawing.Font font, int pixelSize);
        
        ICompilableShader    CreateCompilableShader();

        IRenderPass          BeginRenderPass(IRenderTarget target);
        void                 BlitToTarget(IRenderTarget source, IRenderTarget dest, BlitFilter filter);

        /// <summary>
        /// Returns false with nothing blitted when the texture id cannot be used as a blit source.
        /// </summary>
        bool                 TryBlitTextureToTarget(int textureId, IRenderTarget dest, BlitFilter filter);
        
        void                 CopyTextureRegion(ITexture src, int srcX, int srcY, ITexture dst, int dstX, int dstY, int width, int height);
        void                 Flush();
        void                 WaitIdle();
        
        int MaxTextureSize { get; }
        
        Version GetGraphicsApiVersion();
        string GetBackendVersionString();

        /// <summary>
        /// Null where the backend cannot report free video memory.
        /// </summary>
        float? GetAvailableVideoMemoryMb();
        /// <summary>
        /// Returns false where usage and budget are unknown; the out values are then not
        /// meaningful.
        /// </summary>
        bool TryGetVideoMemory(out long usedBytes, out long budgetBytes);

        /// <summary>
        /// Both error calls report the graphics API's last error state.
        /// </summary>
        int GetLastError();
        bool HasError(out string errorName);
        
        
        void EnableDebugOutput(GraphicsDebugHandler handler);
        
        int AllocatedTextureCount { get; }
        int AllocatedRenderTargetCount { get; }
        /// <summary>
        /// Disposals queued for the render thread and not yet drained; DrainDisposables brings this
        /// towards zero.
        /// </summary>
        int PendingDisposableCount { get; }
        
        /// <summary>
        /// Drops bookkeeping for disposed resources so the counts and origin stats reflect live
        /// ones only.
        /// </summary>
        void PurgeDisposedEntries();
        // Per-origin breakdown of live resources, for memory-leak diagnostics.
        IReadOnlyList<ResourceOriginStat> GetTextureOriginStats();
        IReadOnlyList<ResourceOriginStat> GetRenderTargetOriginStats();
        /// <summary> Resources resident on the GPU outside the texture/render-target pools — vertex/index and
        /// storage buffers, compute pipelines, sampler objects. Grouped the same way. </summary>
        IReadOnlyList<DeviceMemoryOriginStat> GetDeviceMemoryOriginStats();

        /// <summary>
        /// The number of live resources counted by GetDeviceMemoryOriginStats.
        /// </summary>
        int LiveDeviceMemoryCount { get; }

        /// <summary>Disposes every disposable queued for release on the render thread. Safe to call repeatedly.</summary>
        void DrainDisposables();

        /// <summary>Whether the adapter in use shares system memory instead of having dedicated
        /// video memory.
        /// </summary>
        bool IsIntegratedGpu => false;

        /// <summary>
        /// A key identifying the device and its driver, or null where none is available.
        /// </summary>
        string? DeviceDriverKey => null;
        
        
        /// <summary>
        /// The default grants the hold at once; an implementation that holds must be paired with
        /// ResumeBackgroundPipelineBuilds.
        /// </summary>
        public bool HoldBackgroundPipelineBuilds(int timeoutMs) => true;
        public void ResumeBackgroundPipelineBuilds() { }
    }


    /// <summary>
    /// Count of live resources grouped by creation site, size and format.
    /// </summary>
    public readonly record struct ResourceOriginStat(string Origin, int Width, int Height, string Format, int Count);

    /// <summary>
    /// Per-origin accounting of live GPU memory obtained outside the texture/render-target pools — vertex,
    /// index and storage buffers, compute pipelines and sampler objects. Grouped by creation site.
    /// </summary>
    public readonly record struct DeviceMemoryOriginStat(string Origin, int Count, long TotalBytes);
}
