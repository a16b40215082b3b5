/*
 * Builds everything one window needs to present, in dependency order: surface, then swapchain,
 * image views and depth image, then the clearing and loading passes and framebuffers, and finally
 * the command buffer, semaphores and fence. Each step reads values fixed by the earlier ones
 * (format, extent, image count). If any step after the surface throws, the partly filled
 * SwapchainData is handed to DestroySwapchainData and the exception is rethrown.
 * CreateSwapchainPass builds both render passes with the same attachment formats and sample count.
 * Check turns any non-success result into an exception naming the object.
 */
using System.Runtime.InteropServices;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using Image = Silk.NET.Vulkan.Image;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace ValdeZa.Vulkan.VkBackend;

public sealed partial class VkSwapchainManager
{
    /// <summary>
    /// A Win32 surface over <paramref name="hwnd"/> and its swapchain (BGRA8 sRGB-nonlinear where the
    /// surface offers it, FIFO presentation, transfer-source images where allowed, for bloom), a depth
    /// image, the clearing render pass and the loading one that resumes it (colour ends in
    /// PRESENT_SRC), a framebuffer per image, the frame's command buffer, semaphores and a signalled
    /// fence. Throws when the surface cannot present from the graphics queue.
    /// </summary>
    private unsafe SwapchainData CreateSwapchainData(string key, IntPtr hwnd, int width, int height)
    {
        var api = _ctx.Api;
        var device = _ctx.Device;
        var surfaceExt = _ctx.KhrSurface;
        var swapchainExt = _ctx.KhrSwapchain;
        // The requested width and height are kept separately from the extent actually chosen
        // below, which can differ.
        var data = new SwapchainData { Hwnd = hwnd, LastWidth = width, LastHeight = height, CreatedAtTicks = Environment.TickCount64 };

        var surfaceInfo = new Win32SurfaceCreateInfoKHR
        {
            SType = StructureType.Win32SurfaceCreateInfoKhr,
            Hwnd = hwnd,
            Hinstance = Marshal.GetHINSTANCE(typeof(VkSwapchainManager).Module)
        };
        // Surface creation sits outside the try, so its failure throws before any cleanup is
        // needed.
        Check(_ctx.KhrWin32Surface.CreateWin32Surface(_ctx.Instance, &surfaceInfo, null, out data.Surface), "surface");
        try
        {
            // Presentation must work from the present queue family, or nothing rendered here could
            // be shown.
            surfaceExt.GetPhysicalDeviceSurfaceSupport(_ctx.PhysicalDevice, _ctx.PresentQueueFamily, data.Surface, out var supported);
            if (!supported) throw new InvalidOperationException("the surface cannot present from the graphics queue");
            surfaceExt.GetPhysicalDeviceSurfaceCapabilities(_ctx.PhysicalDevice, data.Surface, out var caps);

            uint formatCount = 0;
            // Two-call enumeration: the first call returns only the count, and the second fills an
            // array of that size.
            surfaceExt.GetPhysicalDeviceSurfaceFormats(_ctx.PhysicalDevice, data.Surface, &formatCount, null);
            var formats = new SurfaceFormatKHR[formatCount];
            fixed (SurfaceFormatKHR* p = formats) surfaceExt.GetPhysicalDeviceSurfaceFormats(_ctx.PhysicalDevice, data.Surface, &formatCount, p);
            // FirstOrDefault yields a zeroed struct when nothing matches, and its Format reads as
            // Undefined, which the next line tests.
            var format = formats.FirstOrDefault(f => f.Format == Format.B8G8R8A8Unorm && f.ColorSpace == ColorSpaceKHR.SpaceSrgbNonlinearKhr);
            // Without BGRA8 sRGB-nonlinear, the surface's first format is used; the hardcoded pair
            // applies only when the list is empty.
            if (format.Format == Format.Undefined) format = formats.Length > 0 ? formats[0] : new SurfaceFormatKHR(Format.B8G8R8A8Unorm, ColorSpaceKHR.SpaceSrgbNonlinearKhr);
            data.Format = format.Format;
            // FIFO is the one present mode the Vulkan specification requires every surface to
            // support.
            data.PresentMode = PresentModeKHR.FifoKhr;

            // A CurrentExtent width of uint.MaxValue means the swapchain sets the size, so the
            // requested size is clamped to the allowed range: a width of 5000 with a maximum of
            // 4096 gives 4096.
            data.Extent = caps.CurrentExtent.Width != uint.MaxValue
                ? caps.CurrentExtent
                : new Extent2D(
                    Math.Clamp((uint)width, caps.MinImageExtent.Width, caps.MaxImageExtent.Width),
                    Math.Clamp((uint)height, caps.MinImageExtent.Height, caps.MaxImageExtent.Height));
            // One image above the minimum; a MaxImageCount of 0 means no upper limit. For example,
            // a minimum of 2 gives 3, but a maximum of 2 caps it at 2.
            uint imageCount = caps.MinImageCount + 1;
            if (caps.MaxImageCount > 0) imageCount = Math.Min(imageCount, caps.MaxImageCount);
            data.SupportsTransferSrc = (caps.SupportedUsageFlags & ImageUsageFlags.TransferSrcBit) != 0;
            // Transfer source and destination usage are requested only when the surface supports
            // them, because asking for an unsupported usage makes swapchain creation invalid.
            var usage = ImageUsageFlags.ColorAttachmentBit
                        | (data.SupportsTransferSrc ? ImageUsageFlags.TransferSrcBit : 0)
                        | (caps.SupportedUsageFlags & ImageUsageFlags.TransferDstBit);

            var swapInfo = new SwapchainCreateInfoKHR
            {
                SType = StructureType.SwapchainCreateInfoKhr,
                Surface = data.Surface,
                MinImageCount = imageCount,
                ImageFormat = format.Format,
                ImageColorSpace = format.ColorSpace,
                ImageExtent = data.Extent,
                ImageArrayLayers = 1,
                ImageUsage = usage,
                ImageSharingMode = SharingMode.Exclusive,
                PreTransform = caps.CurrentTransform,
                CompositeAlpha = CompositeAlphaFlagsKHR.OpaqueBitKhr,
                PresentMode = data.PresentMode,
                Clipped = true
            };
            Check(swapchainExt.CreateSwapchain(device, &swapInfo, null, out data.Swapchain), "swapchain");

            uint count = 0;
            // The driver may create more images than MinImageCount, so the real count is read back
            // and used for the views and framebuffers.
            swapchainExt.GetSwapchainImages(device, data.Swapchain, &count, null);
            data.Images = new Image[count];
            fixed (Image* p = data.Images) swapchainExt.GetSwapchainImages(device, data.Swapchain, &count, p);
            data.ImageViews = data.Images.Select(image => _ctx.CreateImageView(image, data.Format)).ToArray();

            (data.DepthImage, data.DepthImageMemory) = _ctx.CreateImage(data.Extent.Width, data.Extent.Height, _ctx.DepthFormat,
                ImageTiling.Optimal, ImageUsageFlags.DepthStencilAttachmentBit, MemoryPropertyFlags.DeviceLocalBit);
            data.DepthImageView = _ctx.CreateImageView(data.DepthImage, _ctx.DepthFormat, _ctx.DepthAspectFlags);

            data.RenderPass = CreateSwapchainPass(data.Format, clear: true);
            // The loading pass has the same formats and sample count as the clearing one, so under
            // Vulkan's compatibility rules it can use the framebuffers built for RenderPass.
            data.LoadRenderPass = CreateSwapchainPass(data.Format, clear: false);

            data.Framebuffers = new Framebuffer[count];
            for (int i = 0; i < count; i++)
            {
                var views = stackalloc ImageView[2];
                // The attachment order, colour first and depth second, must match the attachment
                // indices in CreateSwapchainPass.
                views[0] = data.ImageViews[i];
                views[1] = data.DepthImageView;
                var fbInfo = new FramebufferCreateInfo
                {
                    SType = StructureType.FramebufferCreateInfo,
                    RenderPass = data.RenderPass,
                    AttachmentCount = 2,
                    PAttachments = views,
                    Width = data.Extent.Width,
                    Height = data.Extent.Height,
                    Layers = 1
                };
                Check(api.CreateFramebuffer(device, &fbInfo, null, out data.Framebuffers[i]), "framebuffer");
            }

            // Command pools need external synchronisation, so allocation from the context's shared
            // pool happens under its queue lock.
            lock (_ctx.QueueLock)
            {
                var allocInfo = new CommandBufferAllocateInfo
                {
                    SType = StructureType.CommandBufferAllocateInfo,
                    CommandPool = _ctx.CommandPool,
                    Level = CommandBufferLevel.Primary,
                    CommandBufferCount = 1
                };
                Check(api.AllocateCommandBuffers(device, &allocInfo, out data.CommandBuffer), "command buffer");
            }
            var semaphoreInfo = new SemaphoreCreateInfo { SType = StructureType.SemaphoreCreateInfo };
            Check(api.CreateSemaphore(device, &semaphoreInfo, null, out data.ImageAvailableSemaphore), "semaphore");
            Check(api.CreateSemaphore(device, &semaphoreInfo, null, out data.RenderFinishedSemaphore), "semaphore");
            // The fence starts signalled so that a wait before the first submission does not
            // block.
            var fenceInfo = new FenceCreateInfo { SType = StructureType.FenceCreateInfo, Flags = FenceCreateFlags.SignaledBit };
            Check(api.CreateFence(device, &fenceInfo, null, out data.InFlightFence), "fence");

            Logger.Info("VkSwapchainManager: swapchain '{Key}' {W}x{H} {Format}, {Count} images, transfer-src={Src}",
                key, data.Extent.Width, data.Extent.Height, data.Format, count, data.SupportsTransferSrc);
            return data;
        }
        catch
        {
            // Cleanup receives whatever was created before the failure, and the bare throw
            // rethrows the original exception.
            DestroySwapchainData(ref data);
            throw;
        }
    }

    /// <summary>
    /// Colour (cleared, or loaded from PRESENT_SRC) and depth (cleared, or loaded); colour ends in
    /// PRESENT_SRC for presentation, depth as an attachment.
    /// </summary>
    private unsafe RenderPass CreateSwapchainPass(Format format, bool clear)
    {
        var attachments = stackalloc AttachmentDescription[2];
        // Clearing starts from Undefined and discards old contents; loading expects the image to
        // be in PRESENT_SRC from an earlier pass.
        attachments[0] = new AttachmentDescription
        {
            Format = format,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = clear ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = AttachmentLoadOp.DontCare,
            StencilStoreOp = AttachmentStoreOp.DontCare,
            InitialLayout = clear ? ImageLayout.Undefined : ImageLayout.PresentSrcKhr,
            FinalLayout = ImageLayout.PresentSrcKhr
        };
        // Stencil follows the same clear-or-load choice and is stored, so a depth format with
        // stencil keeps its stencil across both passes.
        attachments[1] = new AttachmentDescription
        {
            Format = _ctx.DepthFormat,
            Samples = SampleCountFlags.Count1Bit,
            LoadOp = clear ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load,
            StoreOp = AttachmentStoreOp.Store,
            StencilLoadOp = clear ? AttachmentLoadOp.Clear : AttachmentLoadOp.Load,
            StencilStoreOp = AttachmentStoreOp.Store,
            InitialLayout = clear ? ImageLayout.Undefined : ImageLayout.DepthStencilAttachmentOptimal,
            FinalLayout = ImageLayout.DepthStencilAttachmentOptimal
        };
        var colorRef = new AttachmentReference { Attachment = 0, Layout = ImageLayout.ColorAttachmentOptimal };
        var depthRef = new AttachmentReference { Attachment = 1, Layout = ImageLayout.DepthStencilAttachmentOptimal };
        var subpass = new SubpassDescription
        {
            PipelineBindPoint = PipelineBindPoint.Graphics,
            ColorAttachmentCount = 1,
            PColorAttachments = &colorRef,
            PDepthStencilAttachment = &depthRef
        };
        // The external dependency makes this pass's attachment reads and writes wait for earlier
        // colour, depth and transfer writes to the same images.
        var dependency = new SubpassDependency
        {
            SrcSubpass = Vk.SubpassExternal,
            DstSubpass = 0,
            SrcStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit
                | PipelineStageFlags.LateFragmentTestsBit | PipelineStageFlags.TransferBit | PipelineStageFlags.FragmentShaderBit,
            DstStageMask = PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.EarlyFragmentTestsBit
                | PipelineStageFlags.LateFragmentTestsBit,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.DepthStencilAttachmentWriteBit | AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ColorAttachmentReadBit | AccessFlags.ColorAttachmentWriteBit
                | AccessFlags.DepthStencilAttachmentReadBit | AccessFlags.DepthStencilAttachmentWriteBit
        };
        var info = new RenderPassCreateInfo
        {
            SType = StructureType.RenderPassCreateInfo,
            AttachmentCount = 2,
            PAttachments = attachments,
            SubpassCount = 1,
            PSubpasses = &subpass,
            DependencyCount = 1,
            PDependencies = &dependency
        };
        RenderPass pass;
        Check(_ctx.Api.CreateRenderPass(_ctx.Device, &info, null, &pass), "render pass");
        _ctx.RegisterRenderPassRecipe(pass, &info);
        _ctx.RegisterRenderPassSamples(pass, SampleCountFlags.Count1Bit);
        return pass;
    }

    /// <summary>
    /// Every result other than Success throws, including positive non-error codes.
    /// </summary>
    private static void Check(Result result, string what)
    {
        if (result != Result.Success)
            throw new InvalidOperationException($"VkSwapchainManager: {what} creation failed: {result}");
    }
}
