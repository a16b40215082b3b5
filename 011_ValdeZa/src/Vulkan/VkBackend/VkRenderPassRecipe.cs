/*
 * Copies a single-subpass render pass description into managed arrays so a compatible pass can be
 * built again later. Capture reads a RenderPassCreateInfo and returns null for shapes it cannot
 * hold. WithColorFormat derives a recipe with some attachment formats swapped, and Create builds a
 * pass from the arrays on a given context. The constructor derives the text Key once from the
 * arrays, so they are never changed afterwards. WithColorFormat clones only the attachment array
 * and shares the rest.
 */
using System.Text;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// A copy of a single-subpass render pass's description, so a compatible pass can be built again
/// on another thread (pipeline warm-up) and pipelines can be keyed by what they render into.
/// </summary>
internal sealed class VkRenderPassRecipe
{
    private readonly AttachmentDescription[] _attachments;
    private readonly AttachmentReference[] _colors;
    private readonly AttachmentReference[] _resolves;
    /// <summary>
    /// This is null when the subpass has no depth-stencil attachment.
    /// </summary>
    private readonly AttachmentReference? _depth;
    private readonly SubpassDependency[] _dependencies;

    private VkRenderPassRecipe(AttachmentDescription[] attachments, AttachmentReference[] colors,
        AttachmentReference[] resolves, AttachmentReference? depth, SubpassDependency[] dependencies)
    {
        _attachments = attachments;
        _colors = colors;
        _resolves = resolves;
        _depth = depth;
        _dependencies = dependencies;
        Key = BuildKey();
    }

    /// <summary>The formats, sample counts, load/store operations and layouts of the pass, as text.</summary>
    public string Key { get; }

    /// <summary>The sample count of the colour (else depth) attachments.</summary>
    public SampleCountFlags Samples =>
        _colors.Length > 0 ? _attachments[_colors[0].Attachment].Samples
        : _depth is { } d ? _attachments[d.Attachment].Samples
        : SampleCountFlags.Count1Bit;

    /// <summary>Null for a pass with more than one subpass, which the renderer never builds.</summary>
    public static unsafe VkRenderPassRecipe? Capture(RenderPassCreateInfo* info)
    {
        // A null info, a subpass count other than one, or a null subpass array gives null.
        if (info == null || info->SubpassCount != 1 || info->PSubpasses == null) return null;
        var attachments = new AttachmentDescription[info->AttachmentCount];
        for (int i = 0; i < attachments.Length; i++) attachments[i] = info->PAttachments[i];
        var sub = info->PSubpasses[0];
        // A subpass with input attachments also gives null, because the recipe keeps no input
        // references.
        if (sub.InputAttachmentCount != 0) return null;
        var colors = new AttachmentReference[sub.ColorAttachmentCount];
        // The resolve array is either absent or has exactly as many entries as there are colour
        // attachments, so it is sized from ColorAttachmentCount.
        var resolves = new AttachmentReference[sub.PResolveAttachments != null ? sub.ColorAttachmentCount : 0];
        for (int i = 0; i < colors.Length; i++) colors[i] = sub.PColorAttachments[i];
        for (int i = 0; i < resolves.Length; i++) resolves[i] = sub.PResolveAttachments[i];
        // The depth reference is copied by value, so the recipe does not depend on the caller's
        // memory after Capture returns.
        AttachmentReference? depth = sub.PDepthStencilAttachment != null ? *sub.PDepthStencilAttachment : null;
        var deps = new SubpassDependency[info->DependencyCount];
        for (int i = 0; i < deps.Length; i++) deps[i] = info->PDependencies[i];
        return new VkRenderPassRecipe(attachments, colors, resolves, depth, deps);
    }

    /// <summary>The same pass with every attachment of format <paramref name="from"/> changed to <paramref name="to"/>.</summary>
    public VkRenderPassRecipe WithColorFormat(Format from, Format to)
    {
        // Clone copies the struct elements, so changing formats here leaves the source recipe
        // untouched. Every attachment with a matching format changes, including resolve
        // attachments, and the new Key reflects it.
        var attachments = (AttachmentDescription[])_attachments.Clone();
        for (int i = 0; i < attachments.Length; i++)
            if (attachments[i].Format == from) attachments[i].Format = to;
        return new VkRenderPassRecipe(attachments, _colors, _resolves, _depth, _dependencies);
    }

    /// <summary>Builds the pass on <paramref name="ctx"/>'s device; a null handle on failure.</summary>
    public unsafe RenderPass Create(VkContext ctx)
    {
        // The arrays stay pinned for the whole CreateRenderPass call. Empty arrays are passed as
        // null pointers with a zero count.
        fixed (AttachmentDescription* pAttachments = _attachments)
        fixed (AttachmentReference* pColors = _colors)
        fixed (AttachmentReference* pResolves = _resolves)
        fixed (SubpassDependency* pDeps = _dependencies)
        {
            // The depth reference is copied into a local so its address can be taken for the
            // subpass.
            AttachmentReference depth = _depth ?? default;
            var subpass = new SubpassDescription
            {
                PipelineBindPoint = PipelineBindPoint.Graphics,
                ColorAttachmentCount = (uint)_colors.Length,
                PColorAttachments = _colors.Length > 0 ? pColors : null,
                PResolveAttachments = _resolves.Length > 0 ? pResolves : null,
                PDepthStencilAttachment = _depth.HasValue ? &depth : null,
            };
            var info = new RenderPassCreateInfo
            {
                SType = StructureType.RenderPassCreateInfo,
                AttachmentCount = (uint)_attachments.Length,
                PAttachments = _attachments.Length > 0 ? pAttachments : null,
                SubpassCount = 1,
                PSubpasses = &subpass,
                DependencyCount = (uint)_dependencies.Length,
                PDependencies = _dependencies.Length > 0 ? pDeps : null,
            };
            RenderPass pass;
            // Failure gives a default handle and no exception.
            if (ctx.Api.CreateRenderPass(ctx.Device, &info, null, &pass) != Result.Success) return default;
            return pass;
        }
    }

    /// <summary>
    /// For each attachment the key holds "format/samples/loadstore/initial&gt;final;" as enum
    /// integers. Then come the colour indices after c, the resolve indices after r, and the depth
    /// index after d, or "-" when there is none. For example, colour at 0 and depth at 1 end in
    /// "c0,rd1". Dependencies and stencil operations are not included.
    /// </summary>
    private string BuildKey()
    {
        var sb = new StringBuilder();
        foreach (var a in _attachments)
            sb.Append((int)a.Format).Append('/').Append((int)a.Samples).Append('/').Append((int)a.LoadOp).Append((int)a.StoreOp)
              .Append('/').Append((int)a.InitialLayout).Append('>').Append((int)a.FinalLayout).Append(';');
        sb.Append('c');
        foreach (var c in _colors) sb.Append(c.Attachment).Append(',');
        sb.Append('r');
        foreach (var r in _resolves) sb.Append(r.Attachment).Append(',');
        sb.Append('d').Append(_depth?.Attachment.ToString() ?? "-");
        return sb.ToString();
    }
}
