/*
 * Holds two textures of the same size and a flag that says which one is the input and which the
 * output. Swap flips the roles without touching any image, so a pass can read In and write Out and
 * then swap. Both textures take their filter from the resample mode and use clamp-to-edge
 * wrapping. ClearTextures resets the roles and records a one-off command buffer. It moves both
 * images to transfer-destination layout, clears them to transparent black, moves them to
 * shader-read layout, and then updates the layout each texture tracks.
 */
using System.Drawing;
using Silk.NET.Vulkan;
using TorveRia.Common.Enums;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed class VkDoubleBufferedTexture: IDoubleBufferedTexture
    {
        private readonly VkContext _ctx;
        private readonly VkTexture _textureA;
        private readonly VkTexture _textureB;
        /// <summary>
        /// False means A is the input and B the output; true reverses them. Swap and ClearTextures
        /// are the only writers.
        /// </summary>
        private bool _swapped;
        private bool _disposed;

        public Size Size { get; }

        /// <summary>
        /// Always 0. No framebuffer object number comes from this type.
        /// </summary>
        public int Fbo => 0;

        /// <summary>
        /// The native handle is cast to int to fit the interface.
        /// </summary>
        public int TextureIn => (int)CurrentIn.NativeHandle;
        public int TextureOut => (int)CurrentOut.NativeHandle;

        public ITexture TextureInRef => CurrentIn;
        public ITexture TextureOutRef => CurrentOut;

        internal VkTexture CurrentInTexture => CurrentIn;
        internal VkTexture CurrentOutTexture => CurrentOut;

        private VkTexture CurrentIn => _swapped ? _textureB : _textureA;
        private VkTexture CurrentOut => _swapped ? _textureA : _textureB;

        internal VkDoubleBufferedTexture(VkContext ctx, Size size, ResampleMode resampleMode)
        {
            _ctx = ctx;
            Size = size;

            // Only NearestNeighbor gives nearest filtering; every other mode gets linear.
            var filter = resampleMode == ResampleMode.NearestNeighbor
                ? TextureFilter.Nearest
                : TextureFilter.Linear;
            var desc = new TextureDesc(
                size.Width, size.Height,
                minFilter: filter, magFilter: filter,
                wrapS: TextureWrap.ClampToEdge,
                wrapT: TextureWrap.ClampToEdge);

            _textureA = new VkTexture(ctx, desc, "VkDoubleBufferedTexture._textureA");
            _textureB = new VkTexture(ctx, desc, "VkDoubleBufferedTexture._textureB");
        }

        public void Swap()
        {
            _swapped = !_swapped;
        }

        public unsafe void ClearTextures()
        {
            // The roles are reset before the command buffer is begun. If it cannot be begun, A is
            // still the input again, but the images are not cleared.
            _swapped = false;

            var cmd = _ctx.BeginSingleTimeCommands("ClearTextures");
            if (cmd.Handle == 0)
                return;

            var black = new ClearColorValue(0f, 0f, 0f, 0f);
            var range = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit,
                BaseMipLevel = 0, LevelCount = 1,
                BaseArrayLayer = 0, LayerCount = 1,
            };

            var barriers = stackalloc ImageMemoryBarrier[2];
            int b = 0;
            // A barrier is added only for an image not already in TransferDstOptimal, and b counts
            // them. If both images are already in that layout, no barrier is recorded before the
            // clear.
            if (_textureA.CurrentLayout != ImageLayout.TransferDstOptimal)
            {
                barriers[b++] = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = _textureA.CurrentLayout,
                    NewLayout = ImageLayout.TransferDstOptimal,
                    SrcQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                    Image = _textureA.VkImage,
                    SubresourceRange = range,
                    SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit,
                    DstAccessMask = AccessFlags.TransferWriteBit,
                };
            }
            if (_textureB.CurrentLayout != ImageLayout.TransferDstOptimal)
            {
                barriers[b++] = new ImageMemoryBarrier
                {
                    SType = StructureType.ImageMemoryBarrier,
                    OldLayout = _textureB.CurrentLayout,
                    NewLayout = ImageLayout.TransferDstOptimal,
                    SrcQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                    DstQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                    Image = _textureB.VkImage,
                    SubresourceRange = range,
                    SrcAccessMask = AccessFlags.ShaderReadBit | AccessFlags.ColorAttachmentWriteBit,
                    DstAccessMask = AccessFlags.TransferWriteBit,
                };
            }
            // The source scope covers fragment-shader reads and color-attachment writes, so the
            // clear waits for any earlier sampling or rendering into these images.
            if (b > 0)
                _ctx.Api.CmdPipelineBarrier(cmd,
                    PipelineStageFlags.FragmentShaderBit | PipelineStageFlags.ColorAttachmentOutputBit,
                    PipelineStageFlags.TransferBit, 0,
                    0, null, 0, null, (uint)b, barriers);

            // Both clears cover mip 0, layer 0, the only subresource range used here.
            _ctx.Api.CmdClearColorImage(cmd, _textureA.VkImage, ImageLayout.TransferDstOptimal, &black, 1, &range);
            _ctx.Api.CmdClearColorImage(cmd, _textureB.VkImage, ImageLayout.TransferDstOptimal, &black, 1, &range);

            var post = stackalloc ImageMemoryBarrier[2];
            post[0] = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.TransferDstOptimal,
                NewLayout = ImageLayout.ShaderReadOnlyOptimal,
                SrcQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                Image = _textureA.VkImage,
                SubresourceRange = range,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit,
            };
            post[1] = new ImageMemoryBarrier
            {
                SType = StructureType.ImageMemoryBarrier,
                OldLayout = ImageLayout.TransferDstOptimal,
                NewLayout = ImageLayout.ShaderReadOnlyOptimal,
                SrcQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                DstQueueFamilyIndex = Silk.NET.Vulkan.Vk.QueueFamilyIgnored,
                Image = _textureB.VkImage,
                SubresourceRange = range,
                SrcAccessMask = AccessFlags.TransferWriteBit,
                DstAccessMask = AccessFlags.ShaderReadBit,
            };
            // The transfer writes are made visible to fragment-shader reads. Both images end in
            // ShaderReadOnlyOptimal whatever layout they had before.
            _ctx.Api.CmdPipelineBarrier(cmd,
                PipelineStageFlags.TransferBit,
                PipelineStageFlags.FragmentShaderBit,
                0, 0, null, 0, null, 2, post);
            _ctx.EndSingleTimeCommands(cmd, "ClearTextures", true);

            // The tracked layouts are updated only after the command buffer has been ended, to
            // match the post-clear barriers. The early return above leaves them unchanged.
            _textureA.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
            _textureB.CurrentLayout = ImageLayout.ShaderReadOnlyOptimal;
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls release each texture only once.
            if (_disposed) return;
            _disposed = true;
            _textureA.Dispose();
            _textureB.Dispose();
        }
    }
}
