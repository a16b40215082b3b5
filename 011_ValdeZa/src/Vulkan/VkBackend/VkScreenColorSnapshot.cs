using System;
using NLog;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend;

// ╒══════════════════════════════════════════════════════════════════════════════╕
// ▌  VkScreenColorSnapshot — снимок цветового буфера, замыленный по мипам        ▌
// ╞══════════════════════════════════════════════════════════════════════════════╡
// ▌  Зеркалам нужна информация о том, ЧТО нарисовано по ту сторону поверхности: ▌
// ▌  преломление читает цвет глубже поверхности, размытие — зону под ней.       ▌
// ▌                                                                             ▌
// ▌  Снимок копирует цвет кадра в мип 0 и собирает остальные мипы линейным      ▌
// ▌  Blit'ом: чем выше уровень, тем сильнее размытие.                           ▌
// ╘══════════════════════════════════════════════════════════════════════════════╛
internal sealed class VkScreenColorSnapshot : IDisposable
{
    internal const Format SnapshotFormat = Format.R16G16B16A16Sfloat;

    /// <summary>Мипы со стороной меньше восьми пикселей не создаются.</summary>
    private const int MinMipSide = 8;

    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly VkContext _ctx;

    private Image _image;
    private DeviceMemory _memory;
    private ImageView _view;      // выборка всех мипов — её берут шейдеры
    private Sampler _sampler;
    private int _width;
    private int _height;
    private uint _mips;
    private bool _hasData;        // в снимке есть содержимое: кадр уже записан в него

    /// <summary>Невосстановимый отказ (устройство не поддерживает формат): записи больше
    ///  не делаются. Временный отказ (нехватка памяти и т.п.) сюда не входит — снимок
    ///  создаётся заново позже.</summary>
    private bool _failed;
    /// <summary>Момент (мс), раньше которого создание снимка не повторяется.</summary>
    private long _retryAt;
    internal const int RetryDelayMs = 5000;

    /// <summary>Сколько раз снимок записывался.</summary>
    internal int Records { get; private set; }

    private bool _disposed;

    public VkScreenColorSnapshot(VkContext ctx)
    {
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
    }

    /// <summary>В снимке лежит цвет кадра — можно читать.</summary>
    public bool HasData => _hasData && _view.Handle != 0;

    /// <summary>Представление снимка для шейдерного чтения. <c>Handle == 0</c>,
    ///  если кадра с записью ещё не было.</summary>
    public ImageView View => HasData ? _view : default;

    public Sampler Sampler => _sampler;

    /// <summary>Номер последнего, самого замыленного мипа — источник сильного
    ///  размытия и искажений.</summary>
    public int LastMip => _mips > 0 ? (int)_mips - 1 : 0;

    // --- Геометрия.

    /// <summary>Сторона снимка для стороны кадра <paramref name="size"/>: не меньше
    ///  одного пикселя.</summary>
    internal static int SideFor(int size) => Math.Max(1, size);

    /// <summary>Сколько мипов укладывается в сторону <paramref name="width"/> ×
    ///  <paramref name="height"/> до исчерпания <see cref="MinMipSide"/> (не больше восьми).</summary>
    internal static uint MipsFor(int width, int height)
    {
        uint mips = 1;
        var side = Math.Min(width, height);
        // Halving stops before a side would drop below MinMipSide, and never goes beyond 8 levels.
        // The shorter side decides. For example, 10×10 gives 1 mip and 16×16 gives 2.
        while (side / 2 >= MinMipSide && mips < 8)
        {
            side /= 2;
            mips++;
        }
        return mips;
    }

    // --- Запись кадра.

    /// <summary>Записывает цвет кадра и собирает его мипы — на GPU, в этом же
    ///  кадре. После записанных команд снимок готов к выборке во фрагментном шейдере.</summary>
    /// <param name="color">Цвет кадра; <c>ShaderReadOnlyOptimal</c> → <c>ShaderReadOnlyOptimal</c>.</param>
    public unsafe bool Record(CommandBuffer cmd, VkTexture color, int width, int height)
    {
        if (_disposed || _failed || cmd.Handle == 0 || color == null || color.VkImage.Handle == 0 || width <= 0 || height <= 0)
        {
            return false;
        }

        // _retryAt == 0 means no retry is pending. TickCount64 is monotonic, so a system clock
        // change cannot shift the delay.
        if (_retryAt != 0 && Environment.TickCount64 < _retryAt)
        {
            return false;
        }

        // Width and height are already known to be positive here, so SideFor returns them
        // unchanged. The snapshot's mip 0 matches the frame size.
        var side = SideFor(width);
        var sideH = SideFor(height);
        if (!EnsureImage(side, sideH))
        {
            return false;
        }

        var vk = _ctx.Api;

        // Доступ: цвет кадра — на чтение, снимок — все мипы на запись (прежнее
        // содержимое не нужно).
        var pre = stackalloc ImageMemoryBarrier[2]
        {
            Barrier(color.VkImage, 0, 1, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.TransferSrcOptimal, AccessFlags.AccessColorAttachmentWriteBit, AccessFlags.AccessTransferReadBit),
            Barrier(_image, 0, _mips, ImageLayout.Undefined, ImageLayout.TransferDstOptimal, AccessFlags.AccessShaderReadBit, AccessFlags.AccessTransferWriteBit),
        };
        // The source stages cover both earlier work on these images: fragment-shader reads of the
        // snapshot and colour-attachment writes to the frame.
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.PipelineStageFragmentShaderBit | PipelineStageFlags.PipelineStageColorAttachmentOutputBit, PipelineStageFlags.PipelineStageTransferBit, 0, 0, null, 0, null, 2, pre);

        // Мип 0: копия цвета кадра.
        Blit(vk, cmd, color.VkImage, 0, width, height, _image, 0, side, sideH);

        // Цвет кадра возвращается туда, где его ждут остальные эффекты.
        var backToColor = Barrier(color.VkImage, 0, 1, ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.AccessTransferReadBit, AccessFlags.AccessShaderReadBit);
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.PipelineStageTransferBit, PipelineStageFlags.PipelineStageFragmentShaderBit, 0, 0, null, 0, null, 1, &backToColor);

        var mipW = side;
        var mipH = sideH;
        for (uint mip = 1; mip < _mips; mip++)
        {
            // Готов предок этого мипа.
            var ready = Barrier(_image, mip - 1, 1, ImageLayout.TransferDstOptimal, ImageLayout.TransferSrcOptimal, AccessFlags.AccessTransferWriteBit, AccessFlags.AccessTransferReadBit);
            // Mip N must finish being written before it is read as the blit source for mip N+1.
            // This barrier also moves it to TransferSrcOptimal, the layout the post-barrier
            // expects for every level except the last.
            vk.CmdPipelineBarrier(cmd, PipelineStageFlags.PipelineStageTransferBit, PipelineStageFlags.PipelineStageTransferBit, 0, 0, null, 0, null, 1, &ready);

            var nextW = Math.Max(1, mipW / 2);
            var nextH = Math.Max(1, mipH / 2);
            // Each mip is blitted from the one above it with linear filtering, so blur builds up
            // level by level. For a 1920×1080 frame, MipsFor gives 8 levels: 1920×1080, 960×540,
            // 480×270, 240×135, 120×67, 60×33, 30×16 and 15×8.
            Blit(vk, cmd, _image, mip - 1, mipW, mipH, _image, mip, nextW, nextH);
            mipW = nextW;
            mipH = nextH;
        }

        // Мипы под выборку: 0..LastMip-1 читались Blit'ом, последний только записывался.
        var post = stackalloc ImageMemoryBarrier[2];
        var n = 0;
        // With a single mip, no level was ever a blit source. Mip 0 is then still in
        // TransferDstOptimal, and the barrier below covers it alone.
        if (_mips > 1)
        {
            post[n++] = Barrier(_image, 0, _mips - 1, ImageLayout.TransferSrcOptimal, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.AccessTransferReadBit, AccessFlags.AccessShaderReadBit);
        }
        // The last mip is only ever a blit destination, so it leaves TransferDstOptimal, unlike
        // the levels above it.
        post[n++] = Barrier(_image, _mips - 1, 1, ImageLayout.TransferDstOptimal, ImageLayout.ShaderReadOnlyOptimal, AccessFlags.AccessTransferWriteBit, AccessFlags.AccessShaderReadBit);
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.PipelineStageTransferBit, PipelineStageFlags.PipelineStageFragmentShaderBit, 0, 0, null, 0, null, (uint)n, post);

        // This is set once the commands are recorded, not when the GPU runs them. A view is
        // therefore exposed for this frame's later passes, which the barriers above order after
        // the copy.
        _hasData = true;
        Records++;
        return true;
    }

    /// <summary>Освобождает снимок; следующий <see cref="Record"/> создаст его заново.
    ///  Освобождение отложено.</summary>
    public void Release()
    {
        if (_disposed)
        {
            return;
        }

        DestroyImage(deferred: true);
    }

    // --- Внутреннее.

    private static unsafe void Blit(Vk vk, CommandBuffer cmd, Image src, uint srcLevel, int sw, int sh, Image dst, uint dstLevel, int dw, int dh)
    {
        var region = new ImageBlit
        {
            SrcSubresource = new ImageSubresourceLayers(ImageAspectFlags.ImageAspectColorBit, srcLevel, 0, 1),
            DstSubresource = new ImageSubresourceLayers(ImageAspectFlags.ImageAspectColorBit, dstLevel, 0, 1),
        };
        region.SrcOffsets[0] = new Offset3D(0, 0, 0);
        region.SrcOffsets[1] = new Offset3D(sw, sh, 1);
        region.DstOffsets[0] = new Offset3D(0, 0, 0);
        region.DstOffsets[1] = new Offset3D(dw, dh, 1);

        vk.CmdBlitImage(cmd, src, ImageLayout.TransferSrcOptimal, dst, ImageLayout.TransferDstOptimal, 1, &region, Filter.Linear);
    }

    private unsafe bool EnsureImage(int width, int height)
    {
        // The image is rebuilt only when the frame size changes. The sampler is kept across
        // rebuilds and destroyed only in Dispose.
        if (_image.Handle != 0 && _width == width && _height == height)
        {
            return true;
        }

        // The old image goes to the context's deferred destruction rather than being destroyed
        // immediately. _mips is reset to 0 until the new image exists.
        DestroyImage(deferred: true);

        try
        {
            _ctx.Api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, SnapshotFormat, out var props);

            // Мипы собираются линейным Blit'ом и читаются линейной выборкой: формат
            // обязан уметь и то, и другое.
            const FormatFeatureFlags required = FormatFeatureFlags.FormatFeatureBlitSrcBit
                                              | FormatFeatureFlags.FormatFeatureBlitDstBit
                                              | FormatFeatureFlags.FormatFeatureSampledImageFilterLinearBit;
            // Only optimal-tiling features are checked, because the image below is created with
            // ImageTiling.Optimal.
            if ((props.OptimalTilingFeatures & required) != required)
            {
                // NotSupportedException marks a permanent failure. The first catch clause
                // separates it from every other exception, which is treated as temporary.
                throw new NotSupportedException($"{SnapshotFormat} cannot be blitted with a linear filter");
            }

            _mips = MipsFor(width, height);
            (_image, _memory) = _ctx.CreateImage(
                (uint)width,
                (uint)height,
                SnapshotFormat,
                ImageTiling.Optimal,
                ImageUsageFlags.ImageUsageTransferSrcBit
                    | ImageUsageFlags.ImageUsageTransferDstBit
                    | ImageUsageFlags.ImageUsageSampledBit,
                MemoryPropertyFlags.MemoryPropertyDeviceLocalBit,
                mipLevels: _mips);

            _view = _ctx.CreateImageView(_image, SnapshotFormat, ImageAspectFlags.ImageAspectColorBit, _mips, ImageViewType.Type2D);
            if (_sampler.Handle == 0)
            {
                // Все мипы в выборке видит одна пара view/sampler: шейдеру решать,
                // какой уровень читать.
                _sampler = _ctx.CreateSampler(Filter.Linear, Filter.Linear, SamplerAddressMode.ClampToEdge, SamplerAddressMode.ClampToEdge, 8u);
            }

            _width = width;
            _height = height;
            // A successful creation clears any pending retry delay.
            _retryAt = 0;
            return true;
        }
        catch (NotSupportedException ex)
        {
            // Невосстановимо: устройство не поддерживает формат. Записи выключены.
            Logger.Warn("VkScreenColorSnapshot: снимок цвета {W}x{H} не создан ({Msg}) — отражения по кадру выключены", width, height, ex.Message);
            // _failed is never cleared, so Record returns false for the rest of this object's
            // life.
            _failed = true;
            DestroyImage(deferred: true);
            return false;
        }
        catch (Exception ex)
        {
            // Временный отказ: снимок освобождается, создание повторится через RetryDelayMs.
            Logger.Warn("VkScreenColorSnapshot: снимок цвета {W}x{H} не создан ({Msg}) — новая попытка через {S} с", width, height, ex.Message, RetryDelayMs / 1000);
            // No new attempt is made before this moment. EnsureImage clears _retryAt on success.
            _retryAt = Environment.TickCount64 + RetryDelayMs;
            DestroyImage(deferred: true);
            return false;
        }
    }

    private unsafe void DestroyImage(bool deferred)
    {
        var vk = _ctx.Api;
        var device = _ctx.Device;

        if (_view.Handle != 0)
        {
            if (deferred)
            {
                _ctx.DeferDestroyImageView(_view);
            }
            else
            {
                vk.DestroyImageView(device, _view, null);
            }

            _view = default;
        }

        if (_image.Handle != 0)
        {
            if (deferred)
            {
                _ctx.DeferDestroyImage(_image);
            }
            else
            {
                vk.DestroyImage(device, _image, null);
            }

            _image = default;
        }

        if (_memory.Handle != 0)
        {
            if (deferred)
            {
                _ctx.DeferFreeMemory(_memory);
            }
            else
            {
                vk.FreeMemory(device, _memory, null);
                // Memory-free accounting is reported here only for immediate frees. On the
                // deferred path it is left to the context.
                _ctx.RecordMemoryFreed(_memory.Handle);
            }

            _memory = default;
        }

        // Clearing size and mip count forces EnsureImage to rebuild on the next Record. Clearing
        // _hasData hides View until then.
        _width = _height = 0;
        _mips = 0;
        _hasData = false;
    }

    private static ImageMemoryBarrier Barrier(Image image, uint baseMip, uint mipCount, ImageLayout oldLayout, ImageLayout newLayout, AccessFlags srcAccess, AccessFlags dstAccess)
    {
        return new ImageMemoryBarrier
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange(ImageAspectFlags.ImageAspectColorBit, baseMip, mipCount, 0, 1),
            SrcAccessMask = srcAccess,
            DstAccessMask = dstAccess,
        };
    }

    /// <summary>Полное освобождение без отсрочки, вместе с сэмплером.</summary>
    public unsafe void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Dispose destroys the image at once instead of deferring it. It then frees the sampler,
        // which Release and rebuilds leave in place.
        DestroyImage(deferred: false);

        if (_sampler.Handle != 0)
        {
            _ctx.Api.DestroySampler(_ctx.Device, _sampler, null);
        }

        _sampler = default;
    }
}
