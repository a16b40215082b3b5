/*
 * Switches rendering to an offscreen target for as long as the object lives. The constructor saves
 * the state manager's framebuffer and viewport, binds the target at full size and marks an
 * offscreen pass active; Dispose undoes this. Clear is forwarded to the target and BindShader to
 * the shader. The depth, cull, wireframe and line-width setters only store values, and the other
 * state and draw calls have empty bodies.
 */
using NLog;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using Vk = Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Проход рендера для Vulkan бэкенда
    /// Привязывает рендер-таргет и при Dispose возвращает прежний кадровый буфер и вьюпорт
    /// </summary>
    public sealed class VkRenderPass : IRenderPass
    {
        private readonly VkContext _ctx;
        private readonly VkRenderTarget _target;
        private readonly VkGraphicsDevice _device;
        private readonly int[] _prevViewport;
        private readonly int _prevFbo;
        private bool _disposed = false;
        private bool _depthWriteEnabled = true;
        private bool _depthTestEnabled = false;
        private bool _wireframe = false;
        private float _lineWidth = 1.0f;
        private VkRenderStateManager? _rsm;

        internal VkRenderPass(VkContext ctx, VkRenderTarget target, VkGraphicsDevice device)
        {
            _ctx = ctx;
            _target = target;
            _device = device;
            // Prefers the active state manager. If neither instance exists, nothing is bound: the
            // saved viewport is the target's full size and the saved framebuffer stays 0.
            _rsm = VkRenderStateManager.ActiveInstance ?? VkRenderStateManager.Instance;
            _prevViewport = _rsm?.GetCurrentViewport() ?? new[] { 0, 0, target.Width, target.Height };

            if (_rsm != null)
            {
                _prevFbo = _rsm.GetCurrentFramebuffer();
                _rsm.BindFramebuffer((int)target.NativeHandle);
                _rsm.SetViewport(0, 0, target.Width, target.Height);
                _rsm.IsOffscreenRenderPassActive = true;
            }
        }

        /// <summary>
        /// Clears the whole target through the target itself, without the state manager.
        /// </summary>
        public void Clear(float r, float g, float b, float a) => _target.Clear(r, g, b, a);

        public void SetViewport(int x, int y, int width, int height) { }

        public void SetBlendPreset(TorveRia.Common.Enums.Graphics.GpuBlendPreset preset)
        {
        }

        public void SetBlendState(BlendState state) { }
        public void DisableBlend() { }
        public void SetDepthTest(bool enable) => _depthTestEnabled = enable;
        public void SetDepthMask(bool writeEnabled) => _depthWriteEnabled = writeEnabled;
        public void SetCullFace(CullFace mode) => _cullFace = mode;
        public void SetWireframe(bool enable) => _wireframe = enable;
        public void SetLineWidth(float width) => _lineWidth = width;
        public void SetColorMask(bool r, bool g, bool b, bool a) { }

        /// <summary>
        /// A null shader is ignored.
        /// </summary>
        public void BindShader(IShaderProgram shader) => shader?.Use();
        public void BindTexture(int unit, ITexture texture) { }
        public void Draw(IVertexBuffer buffer, PrimitiveTopology topology, int vertexCount) =>
            Draw(buffer, topology, 0, vertexCount);

        public void Draw(IVertexBuffer buffer, PrimitiveTopology topology, int firstVertex, int vertexCount) { }
        public void DrawIndexed(IVertexBuffer vb, IIndexBuffer ib, PrimitiveTopology topology, int indexCount) { }
        public void DrawFullScreenQuad(ITexture texture) { }

        private CullFace _cullFace;

        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so the previous framebuffer is restored only
            // once.
            if (_disposed) return;
            _disposed = true;
            if (_rsm != null)
            {
                // Clears the offscreen flag, then rebinds the framebuffer and viewport saved at
                // construction.
                _rsm.IsOffscreenRenderPassActive = false;
                _rsm.BindFramebuffer(_prevFbo);
                _rsm.SetViewport(_prevViewport[0], _prevViewport[1], _prevViewport[2], _prevViewport[3]);
            }
        }
    }
}
