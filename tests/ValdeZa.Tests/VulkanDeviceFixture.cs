using Silk.NET.Vulkan;
using ValdeZa.Vulkan.VkBackend;

namespace ValdeZa.Tests;

/// <summary>One Vulkan context, device and state manager on the machine's Vulkan driver (lavapipe here), shared by a test class.</summary>
public sealed class VulkanDeviceFixture : IDisposable
{
    // The pipeline cache goes under the local application data folder: here a temp folder, not the user's profile.
    private readonly string _localData = Path.Combine(Path.GetTempPath(), "valdeza-tests-" + Guid.NewGuid().ToString("N"));

    public VulkanDeviceFixture()
    {
        Directory.CreateDirectory(_localData);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _localData);
        Context = new VkContext();
        Device = new VkGraphicsDevice(Context);
        Rsm = new VkRenderStateManager(Context, Device);
    }

    public VkContext Context { get; }
    internal VkGraphicsDevice Device { get; }
    internal VkRenderStateManager Rsm { get; }

    /// <summary>Runs <paramref name="draw"/> inside the target's render pass as the active frame, as a host does, and submits it.</summary>
    internal void DrawInto(VkRenderTarget target, VkColorQuadPipeline? colorQuads, VkTexturedQuadPipeline? texturedQuads, Action draw)
    {
        var cmd = Context.BeginDedicatedCommands("ValdeZa.Tests");
        target.BeginRenderPass(cmd);
        Rsm.SetActiveFrame(cmd, new Extent2D((uint)target.Width, (uint)target.Height), target.VkRenderPass, colorQuads!, texturedQuads!,
            null!, null!, null!, null!, null!, target.VkFramebuffer, default, texturedQuads!);
        Rsm.SetViewport(0, 0, target.Width, target.Height);
        draw();
        Rsm.ClearActiveFrame();
        target.EndRenderPass(cmd);
        Context.EndDedicatedCommands(cmd, "ValdeZa.Tests");
    }

    public void Dispose()
    {
        Device.Dispose();
        Context.Dispose();
        if (Directory.Exists(_localData)) Directory.Delete(_localData, true);
    }
}
