/*
 * Upscales a low-resolution scene frame to display size with the FFX upscaler library. First, a
 * small compute pass builds the library's inputs on the GPU: motion vectors (from depth
 * reprojection, or from a separate object-motion pass), a copy of the depth, and a reactive mask
 * read from the color alpha. Record is the single per-frame entry point. It lazily creates or
 * rebuilds the images, the library context, the compute pipeline and the descriptor set, records
 * barriers, the prep dispatch and the library dispatch, then updates ownership bookkeeping. A hard
 * error calls Fail, which disables the upscaler for the rest of the session. Skip only drops the
 * current frame.
 */
using System.Runtime.InteropServices;
using TorveRia.Common.Enums.Graphics;
using NLog;
using Silk.NET.Vulkan;

using Logger = NLog.Logger;

namespace ValdeZa.Vulkan.VkBackend.Fsr3;

/// <summary>
/// FSR 3.1 — временной апскейл кадра. Кадр сцены рендерится в меньшем разрешении, а этот
/// класс растягивает его до выходного размера.
///
/// <para>Внешнего ввода нет — всё готовится здесь на GPU перед диспатчем: глубина сцены берётся
/// из переданного представления; векторы движения строятся перепроекцией глубины, а для
/// сдвинутых мешей берутся их собственные векторы из отдельного прохода; реактивная маска
/// строится по альфа-каналу кадра (помощник и приборы).</para>
/// </summary>
internal sealed unsafe class VkFsr3Upscaler : IDisposable
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private const int GroupSize = 8; // подготовочный шейдер работает блоками 8×8
    /// <summary>
    /// Byte size of the push-constant block: 16 floats of reprojection matrix plus two vec4s (8
    /// floats) gives 24 floats × 4 bytes = 96. It must match both the shader's PC block and the
    /// push-constant range built in EnsureLayout.
    /// </summary>
    private const uint PushSize = 96;

    /// <summary>
    /// Реактивность пикселей приборов и лучей: они меняются каждый кадр, поэтому история
    /// прошлых кадров подмешивается к ним слабо.
    /// </summary>
    internal const float FixtureReactive = 0.9f;

    private readonly VkContext _ctx;

    /// <summary>
    /// Set once by Dispose; every later Record call returns false through the first guard.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// Sticky failure flag: Fail sets it only once, and nothing in this class clears it.
    /// </summary>
    private bool _failed;
    /// <summary>
    /// Native handle of the library upscale context, or zero when none exists. RetireContext and
    /// Dispose reset it to zero.
    /// </summary>
    private nint _ffx;
    /// <summary>
    /// Display width the current context was created with; together with _ffxDisplayH and _ffxHdr
    /// it is the key EnsureContext compares against.
    /// </summary>
    private int _ffxDisplayW;
    private int _ffxDisplayH;
    private bool _ffxHdr;
    /// <summary>
    /// True from context creation until the first successful dispatch; Record ORs it into the reset
    /// flag so a new context starts with empty history.
    /// </summary>
    private bool _contextRecreated;
    private Image _mvImage;
    private Image _depthImage;
    private Image _reactiveImage;
    private Image _outImage;
    private DeviceMemory _mvMemory;
    private DeviceMemory _depthMemory;
    private DeviceMemory _reactiveMemory;
    private DeviceMemory _outMemory;
    private ImageView _mvView;
    private ImageView _depthView;
    private ImageView _reactiveView;
    private ImageView _outView;
    /// <summary>
    /// Vulkan formats chosen by PickStorageFormat. The matching _…FfxFormat fields hold the library
    /// format code paired with each one in the candidate list.
    /// </summary>
    private Format _mvFormat;
    private Format _reactiveFormat;
    private Format _outFormat;
    private uint _mvFfxFormat;
    private uint _reactiveFfxFormat;
    private uint _outFfxFormat;
    /// <summary>
    /// Width and height of the prep and output images, which is the display size passed by Record.
    /// Both are zero after DestroyImages.
    /// </summary>
    private int _imgW;
    private int _imgH;
    /// <summary>
    /// False until the output image has been moved out of the Undefined layout. Record uses it to
    /// pick the first barrier for that image.
    /// </summary>
    private bool _outInitialized;
    private Sampler _nearest;
    private DescriptorSetLayout _setLayout;
    private PipelineLayout _pipelineLayout;
    private DescriptorPool _pool;
    private Pipeline _pipeline;
    private ShaderModule _module;
    /// <summary>
    /// Formats the current pipeline was compiled with. EnsurePipeline recompiles when they differ
    /// from _mvFormat or _reactiveFormat, because the formats are baked into the GLSL image
    /// qualifiers.
    /// </summary>
    private Format _pipelineMvFormat;
    private Format _pipelineReactiveFormat;
    private DescriptorSet _set;
    /// <summary>
    /// Handles the current descriptor set was written with. EnsureSet reuses the set only while all
    /// four still match.
    /// </summary>
    private ulong _setDepthView;
    private ulong _setColorView;
    private ulong _setMvView;
    private ulong _setObjectMotionView;
    private string _failReason = "";
    private string _provider = "";

    /// <summary>Ключ владельца последнего апскейленного кадра.</summary>
    internal string? Owner { get; private set; }

    /// <summary>
    /// Starts at half of long.MinValue rather than MinValue, so frame - OwnerFrame in MayOwn cannot
    /// wrap around to a negative number for ordinary frame counters.
    /// </summary>
    internal long OwnerFrame { get; private set; } = long.MinValue / 2;

    internal bool Failed => _failed;

    /// <summary>Почему FSR отключён для этой программы (пусто, пока работает).</summary>
    internal string FailReason => _failReason;

    /// <summary>Причина последнего пропуска кадра — только для диагностики.</summary>
    internal string LastSkip { get; private set; } = "";

    /// <summary>Готовый выходной кадр.</summary>
    internal ImageView OutputView => _outView;

    /// <summary>
    /// Same image as OutputView. It is default after Release or a failed rebuild.
    /// </summary>
    internal Image OutputImage => _outImage;

    internal Format OutputFormat => _outFormat;

    /// <summary>Векторы движения, подготовленные для FSR.</summary>
    internal Image MotionImage => _mvImage;

    internal Format MotionFormat => _mvFormat;

    /// <summary>Глубина, подготовленная для FSR.</summary>
    internal ImageView DepthView => _depthView;

    /// <summary>
    /// Created once by the first successful EnsureImages and kept across image rebuilds. Dispose
    /// destroys it.
    /// </summary>
    internal Sampler NearestSampler => _nearest;

    /// <summary>Размер кадра, который апскейлился этим контекстом.</summary>
    internal int RenderWidth { get; private set; }

    internal int RenderHeight { get; private set; }

    /// <summary>Сколько кадров прошло через апскейлер — для диагностики.</summary>
    internal int Dispatches { get; private set; }

    /// <summary>
    /// Version name reported by the library after context creation. It stays empty if the query
    /// fails.
    /// </summary>
    internal string Provider => _provider;

    internal VkFsr3Upscaler(VkContext ctx)
    {
        // The object-motion pass shares the same Vulkan context and is owned by this upscaler:
        // DestroyImages and Dispose tear it down together with the rest.
        _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));
        _objectMotion = new VkObjectMotionPass(ctx);
    }

    /// <summary>
    /// Renders per-mesh motion vectors into its own display-sized image, which the prep shader
    /// reads through binding 2.
    /// </summary>
    private readonly VkObjectMotionPass _objectMotion;

    /// <summary>Сколько сдвинутых мешей нарисовано в векторы этим кадром.</summary>
    internal int ObjectMotionDrawn { get; private set; }

    /// <summary>
    /// Записывает подготовку входов и апскейл кадра <paramref name="color"/>. Возвращает true,
    /// если <see cref="OutputView"/> содержит апскейленный кадр.
    /// </summary>
    internal bool Record(CommandBuffer cmd, VkTexture color, ImageView sceneDepthView, Sampler sceneDepthSampler,
        in TorveRia.Common.Interfaces.Graphics.SceneFsr3Request req, long frame,
        IReadOnlyList<ObjectMotionDraw>? objectMotion = null)
    {
        // Both diagnostics are reset at the start so they always describe the current call.
        LastSkip = "";
        ObjectMotionDrawn = 0;
        // Missing inputs only skip the frame. An earlier Fail is reported through Skip with the
        // stored reason, so LastSkip also explains a permanently disabled upscaler.
        if (_disposed || _failed || cmd.Handle == 0 || color is null || sceneDepthView.Handle == 0)
            return Skip(_failed ? _failReason : "нет буфера команд, цвета или глубины");

        int renderW = req.RenderSize.Width, renderH = req.RenderSize.Height;
        int displayW = req.DisplaySize.Width, displayH = req.DisplaySize.Height;
        // Render size may not exceed the display size on either axis. For example, 1920x1080
        // rendered into a 1280x720 display is skipped. This matches the context, which is created
        // with its maximum render size equal to the display size.
        if (renderW <= 0 || renderH <= 0 || displayW <= 0 || displayH <= 0 || renderW > displayW || renderH > displayH)
            return Skip($"размеры кадра {renderW}x{renderH} и экрана {displayW}x{displayH} не годятся");

        // A library that cannot be loaded is treated as permanent, so Fail is called instead of
        // Skip.
        if (!FfxApi.EnsureLoaded())
        {
            Fail(FfxApi.LoadError);
            return false;
        }

        // HDR-кадр выдаётся в R16G16B16A16F, SDR — в R8G8B8A8.
        bool hdr = req.Hdr;
        // Order matters. EnsureImages picks the storage formats that EnsurePipeline compiles into
        // the shader. The object-motion image must exist before EnsureSet chooses the view for
        // binding 2.
        if (!EnsureImages(cmd, displayW, displayH, hdr)) return false;
        if (!EnsureContext(displayW, displayH, hdr)) return false;

        var pipeline = EnsurePipeline();
        if (pipeline.Handle == 0) return false;
        // False means the object-motion pass has no image this frame. Its vectors are then not
        // drawn, and the shader ignores binding 2.
        bool hasObjectMotion = _objectMotion.EnsureImage(cmd, displayW, displayH);

        var set = EnsureSet(sceneDepthView, sceneDepthSampler, color);
        if (set.Handle == 0) return Skip("набор дескрипторов подготовки не выделен");

        var vk = _ctx.Api;

        // Векторы сдвинутых мешей — перед подготовкой, та их и ждёт.
        bool objectDone = false;
        // A failure while recording object motion is only logged. objectDone stays false, so the
        // prep shader falls back to reprojected camera motion alone.
        if (hasObjectMotion && objectMotion is { Count: > 0 })
        {
            try
            {
                objectDone = _objectMotion.Record(cmd, sceneDepthView, sceneDepthSampler,
                    renderW, renderH, objectMotion);
            }
            catch (Exception e)
            {
                Logger.Warn("FSR 3: векторы движения объектов не записаны — {Msg}", e.Message);
            }

            // Read even after an exception, so the diagnostic shows whatever the pass recorded.
            ObjectMotionDrawn = _objectMotion.LastDrawn;
        }
        // The three prep images stay in ShaderReadOnlyOptimal between frames: EnsureImages puts
        // them there on creation, and the second barrier below returns them. Here they move to
        // General for compute writes, and the earlier contents are discarded by the write.
        var toCompute = stackalloc ImageMemoryBarrier[3];
        toCompute[0] = Barrier(_mvImage, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.General,
            AccessFlags.ShaderReadBit, AccessFlags.ShaderWriteBit);
        toCompute[1] = Barrier(_depthImage, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.General,
            AccessFlags.ShaderReadBit, AccessFlags.ShaderWriteBit);
        toCompute[2] = Barrier(_reactiveImage, ImageLayout.ShaderReadOnlyOptimal, ImageLayout.General,
            AccessFlags.ShaderReadBit, AccessFlags.ShaderWriteBit);
        // Global barrier that makes earlier attachment, shader and transfer writes (scene color,
        // scene depth and object-motion vectors) visible to the prep compute shader's reads.
        var returnWait = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ColorAttachmentWriteBit | AccessFlags.ShaderWriteBit |
                            AccessFlags.TransferWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.ColorAttachmentOutputBit | PipelineStageFlags.FragmentShaderBit |
                                   PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.TransferBit,
            PipelineStageFlags.ComputeShaderBit, 0, 1, &returnWait,
            0, null, 3, toCompute);

        // Push layout: floats 0–15 are the reprojection matrix (reproj); 16–19 are params (render
        // width, render height, reprojection on/off, fixture reactivity); 20–23 are params2, whose
        // x says object vectors are present. The last three floats are unused padding.
        var push = stackalloc float[24];
        var reprojection = req.Reprojection;
        // Only an array of exactly 16 elements is accepted as a matrix. Any other length gives the
        // identity, and params.z is set to 0, so the shader leaves the camera motion at zero.
        bool hasReprojection = reprojection is { Length: 16 };
        // Without reprojection, i % 5 == 0 is true for i = 0, 5, 10 and 15, which are exactly the
        // diagonal entries of a 4×4 matrix. The result is the identity.
        for (int i = 0; i < 16; i++)
            push[i] = hasReprojection
                ? req.Reprojection![i]
                : (i % 5 == 0 ? 1f : 0f); // без перепроекции — единичная матрица
        push[16] = renderW;
        push[17] = renderH;
        push[18] = hasReprojection ? 1f : 0f;
        // Pixels with alpha of 0.9 or more get this reactivity. Pixels with negative alpha get 1,
        // and all others get 0.
        push[19] = FixtureReactive;
        // Set only when the object-motion pass actually recorded. The shader then replaces the
        // vector for each pixel whose object-motion blue channel is above 0.5 with that pixel's
        // red/green values.
        push[20] = objectDone ? 1f : 0f;
        push[21] = 0;
        push[22] = 0;
        push[23] = 0;

        vk.CmdBindPipeline(cmd, PipelineBindPoint.Compute, pipeline);
        vk.CmdBindDescriptorSets(cmd, PipelineBindPoint.Compute, _pipelineLayout, 0, 1, &set, 0, null);
        vk.CmdPushConstants(cmd, _pipelineLayout, ShaderStageFlags.ComputeBit, 0, PushSize, push);
        // Rounds up so partial blocks at the edges are covered. For example, renderW 1000 gives
        // (1000+7)/8 = 125 groups, and 1001 gives 126. The shader returns early for threads
        // outside the render size.
        vk.CmdDispatch(cmd, (uint)((renderW + GroupSize - 1) / GroupSize),
            (uint)((renderH + GroupSize - 1) / GroupSize), 1);
        _ctx.TrackComputeDispatch();

        // Hands the prep images back to ShaderReadOnlyOptimal for the library's reads, restoring
        // the layout the next frame's first barrier assumes.
        var toParams = stackalloc ImageMemoryBarrier[4];
        toParams[0] = Barrier(_mvImage, ImageLayout.General, ImageLayout.ShaderReadOnlyOptimal,
            AccessFlags.ShaderWriteBit, AccessFlags.ShaderReadBit);
        toParams[1] = Barrier(_depthImage, ImageLayout.General, ImageLayout.ShaderReadOnlyOptimal,
            AccessFlags.ShaderWriteBit, AccessFlags.ShaderReadBit);
        toParams[2] = Barrier(_reactiveImage, ImageLayout.General, ImageLayout.ShaderReadOnlyOptimal,
            AccessFlags.ShaderWriteBit, AccessFlags.ShaderReadBit);
        int toParamsCount = 3;
        // The flag is set as soon as the transition is recorded, so later frames use the
        // read-to-read barrier with the same old and new layout.
        if (!_outInitialized)
        {
            // Свежий выход ещё не размечен — переводим его из Undefined.
            toParams[3] = Barrier(_outImage, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal,
                0, AccessFlags.ShaderReadBit);
            toParamsCount = 4;
            _outInitialized = true;
        }
        else
        {
            toParams[3] = Barrier(_outImage, ImageLayout.ShaderReadOnlyOptimal,
                ImageLayout.ShaderReadOnlyOptimal, AccessFlags.ShaderReadBit, AccessFlags.ShaderReadBit);
            toParamsCount = 4;
        }

        // Source stages include the fragment shader because the output image may have been read by
        // fragment shaders since the last frame.
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.FragmentShaderBit,
            PipelineStageFlags.ComputeShaderBit, 0,
            0, null, 0, null, (uint)toParamsCount, toParams);

        // All library texture descriptions use the full display-sized image extent. Only the
        // top-left render-size region of the prep images was written this frame, and RenderSize
        // tells the library how much of it to use.
        var depthTexture = FfxApi.Texture2D(_depthImage.Handle, 28u, _imgW, _imgH);
        var motionTexture = FfxApi.Texture2D(_mvImage.Handle, _mvFfxFormat, _imgW, _imgH);
        var reactTexture = FfxApi.Texture2D(_reactiveImage.Handle, _reactiveFfxFormat, _imgW, _imgH);
        var outputTexture = FfxApi.Texture2D(_outImage.Handle, _outFfxFormat, _imgW, _imgH, 2u);

        // History is dropped when the caller asks for it, or on the first dispatch after
        // EnsureContext built a new context.
        bool reset = req.Reset || _contextRecreated;
        // The color input is described with the color texture's own size. Its format code follows
        // the same HDR choice as the output format.
        var colorTexture = FfxApi.Texture2D(color.VkImage.Handle, hdr ? 4u : 10u, color.Width, color.Height);
        var desc = new FfxApi.DispatchDescUpscale
        {
            Header = new FfxApi.Header { Type = 65537 },
            CommandList = cmd.Handle,
            Color = colorTexture,
            Depth = depthTexture,
            MotionVectors = motionTexture,
            Reactive = reactTexture,
            Output = outputTexture,
            JitterOffset = new FfxApi.FloatCoords2D { X = req.JitterX, Y = req.JitterY },
            // Векторы подготовлены в долях кадра — масштаб переводит их в пиксели.
            MotionVectorScale = new FfxApi.FloatCoords2D { X = renderW, Y = renderH },
            RenderSize = new FfxApi.Dimensions2D { Width = (uint)renderW, Height = (uint)renderH },
            UpscaleSize = new FfxApi.Dimensions2D { Width = (uint)displayW, Height = (uint)displayH },
            EnableSharpening = req.Sharpness > 0 ? (byte)1 : (byte)0,
            Sharpness =  Math.Clamp(req.Sharpness, 0, 1),
            FrameTimeDelta = req.FrameTimeMs is > 0 and < float.PositiveInfinity ? req.FrameTimeMs : 16.7f,
            // Яркость входа уже в абсолютных единицах, без экспозиции.
            PreExposure = 1f,
            Reset = (byte)(reset ? 1 : 0),
            CameraNear = req.CameraNear > 0 ? req.CameraNear : 1f,
            CameraFar =  req.CameraFar > req.CameraNear ? req.CameraFar : 1_000_000f,
            CameraFovAngleVertical = req.CameraFovY > 0 ? req.CameraFovY : 1f,
            ViewSpaceToMetersFactor = req.MetersPerUnit > 0 ? req.MetersPerUnit : 0.001f, // модель CAD — мм
            Flags = 0
        };

        uint rc;
        try
        {
            // The header is the first field of the stack-local descriptor, so its address stays
            // valid for the whole synchronous call. Both a thrown exception and a non-zero code
            // disable the upscaler.
            rc = FfxApi.Dispatch(ref _ffx, &desc.Header);
        }
        catch (Exception e)
        {
            Fail("ffxDispatch: " + e.Message);
            return false;
        }

        if (rc != 0)
        {
            Fail($"ffxDispatch вернул {rc}");
            return false;
        }

        // Cleared only after a successful dispatch, so a failed first frame would still carry the
        // reset request.
        _contextRecreated = false;

        // Выход записан — дальше его читают шейдеры.
        var outWait = new MemoryBarrier
        {
            SType = StructureType.MemoryBarrier,
            SrcAccessMask = AccessFlags.ShaderWriteBit,
            DstAccessMask = AccessFlags.ShaderReadBit
        };
        // Makes the library's output writes visible to later compute and fragment shader reads of
        // OutputView.
        vk.CmdPipelineBarrier(cmd, PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.FragmentShaderBit,
            PipelineStageFlags.ComputeShaderBit | PipelineStageFlags.FragmentShaderBit, 0,
            1, &outWait, 0, null, 0, null);

        // Bookkeeping is updated only on success. MayOwn therefore measures staleness from the
        // last frame that was actually upscaled.
        RenderWidth = renderW;
        RenderHeight = renderH;
        Owner = req.OwnerKey;
        OwnerFrame = frame;
        Dispatches++;
        return true;
    }

    /// <summary>
    /// Returns false without touching the failure state, so the next Record call tries again.
    /// </summary>
    private bool Skip(string why)
    {
        LastSkip = why ?? "";
        return false;
    }

    /// <summary>
    /// Может ли этот владелец получить апскейл в этот кадр: апскейлер свободен, уже принадлежит
    /// ему, или прежний владелец не появлялся больше 30 кадров.
    /// </summary>
    internal bool MayOwn(string key, long frame)
        => Owner is null || Owner == key || frame - OwnerFrame > 30;


    /// <summary>
    /// Only the first reason is kept and logged; later calls return immediately.
    /// </summary>
    private void Fail(string reason)
    {
        if (_failed) return;
        _failed = true;
        _failReason = reason ?? "";
        Logger.Warn("FSR 3 выключен до конца сеанса: {Reason} — кадр растягивается билинейно", _failReason);
    }

    // ---------- контекст ----------

    private unsafe bool EnsureContext(int dw, int dh, bool hdr)
    {
        // Контекст пересоздаётся при смене размера экрана или HDR.
        if (_ffx != nint.Zero && _ffxDisplayW == dw && _ffxDisplayH == dh && _ffxHdr == hdr) return true;

        // Any previous context is handed to deferred destruction before a new one is created, so
        // only one handle is held in _ffx.
        RetireContext();

        // Backend description chained through PNext to the create header. Both are stack locals
        // and only have to live until CreateContext returns.
        var backend = new FfxApi.CreateBackendVkDesc
        {
            Header = new FfxApi.Header { Type = 3 },
            VkDevice = _ctx.Device.Handle,
            VkPhysicalDevice = _ctx.PhysicalDevice.Handle,
            VkDeviceProcAddr = FfxApi.VkGetDeviceProcAddr
        };
        // The HDR request adds its own bit to the base flags. The debug bit is added only when the
        // environment variable equals exactly "1".
        var flags = 64u | (hdr ? 1u : 0u);
        // Отладочные проверки библиотеки — только по переменной окружения.
        if (Environment.GetEnvironmentVariable("LS_FSR3_DEBUG_CHECKING") == "1")
            flags |= 128u;
        var create = new FfxApi.CreateContextDescUpscale
        {
            Header = new FfxApi.Header { Type = 65536, PNext = (nint)(&backend) },
            Flags = flags,
            MaxRenderSize = new FfxApi.Dimensions2D { Width = (uint)dw, Height = (uint)dh },
            MaxUpscaleSize = new FfxApi.Dimensions2D { Width = (uint)dw, Height = (uint)dh },
            FpMessage = FfxApi.MessageCallback
        };

        // The new handle is stored in _ffx only after both the call and the result check succeed.
        var context = nint.Zero;
        uint rc;
        try
        {
            rc = FfxApi.CreateContext(ref context, &create.Header);
        }
        catch (Exception e)
        {
            Fail("ffxCreateContext: " + e.Message);
            return false;
        }

        if (rc != 0 || context == nint.Zero)
        {
            Fail($"ffxCreateContext вернул {rc}");
            return false;
        }

        _ffx = context;
        _ffxDisplayW = dw;
        _ffxDisplayH = dh;
        _ffxHdr = hdr;
        _contextRecreated = true; // первый кадр нового контекста — со сбросом истории

        // Failure here is swallowed: the provider name only feeds the log line and the Provider
        // property.
        try // имя рантайма — только в журнале, не ради логики
        {
            var q = new FfxApi.QueryGetProviderVersion { Header = new FfxApi.Header { Type = 6 } };
            var qrc = FfxApi.Query(ref _ffx, &q.Header);
            if (qrc == 0 && q.VersionName != nint.Zero)
                _provider = Marshal.PtrToStringAnsi(q.VersionName) ?? "";
        }
        catch
        {
            /* имя нужно только журналу */
        }

        Logger.Info("FSR 3: контекст апскейла создан — экран {W}x{H}, HDR {Hdr}, рантайм «{Provider}» ({Path})",
            dw, dh, hdr, _provider, FfxApi.LoadedFrom);
        return true;
    }

    private void RetireContext()
    {
        // Copies the handle and clears the field before deferring, so the callback destroys the
        // old context even if a new one is stored in _ffx meanwhile.
        if (_ffx == nint.Zero) return;
        var old = _ffx;
        _ffx = nint.Zero;
        // Destruction goes through the context's deferred queue rather than happening immediately.
        // Errors inside it are only logged.
        _ctx.DeferAction(() =>
        {
            try
            {
                FfxApi.DestroyContext(ref old);
            }
            catch (Exception e)
            {
                Logger.Warn("FSR 3: ffxDestroyContext — {Msg}", e.Message);
            }
        });
    }

    // ---------- образы ----------

    private bool EnsureImages(CommandBuffer cmd, int w, int h, bool hdr)
    {
        // Выход: HDR — R16G16B16A16F, SDR — R8G8B8A8.
        var wantOut = hdr ? Format.R16G16B16A16Sfloat : Format.R8G8B8A8Unorm;
        // Reuses the images while they exist and size and output format match. A change in display
        // size or HDR mode rebuilds all four images.
        if (_outImage.Handle != 0 && _imgW == w && _imgH == h && _outFormat == wantOut) return true;

        // Deferred destruction also drops the descriptor set and the object-motion image, so
        // EnsureSet and the object-motion pass rebuild them afterward.
        DestroyImages(deferred: true);
        try
        {
            // rg32f — только если драйвер не даёт rg16f с Storage.
            _mvFormat = PickStorageFormat(out _mvFfxFormat, (Format.R16G16Sfloat, 18), (Format.R32G32Sfloat, 6));
            // Candidates are tried in order. Reactive takes the first of R8, R16F or R32F that
            // supports storage and sampling; motion prefers RG16F over RG32F.
            _reactiveFormat = PickStorageFormat(out _reactiveFfxFormat, (Format.R8Unorm, 25),
                (Format.R16Sfloat, 21), (Format.R32Sfloat, 28));
            // The output format has no fallback. If it lacks storage support, the catch below
            // disables the upscaler.
            if (!SupportsStorage(wantOut))
                throw new NotSupportedException($"{wantOut} без Storage");
            _outFormat = wantOut;
            _outFfxFormat = hdr ? 4u : 10u; // FFX_API_SURFACE_FORMAT_R16G16B16A16_FLOAT / R8G8B8A8_UNORM

            const ImageUsageFlags storage = ImageUsageFlags.StorageBit | ImageUsageFlags.SampledBit;
            (_mvImage, _mvMemory) = _ctx.CreateImage((uint)w, (uint)h, _mvFormat, ImageTiling.Optimal,
                storage | ImageUsageFlags.TransferSrcBit, MemoryPropertyFlags.DeviceLocalBit);
            _mvView = _ctx.CreateImageView(_mvImage, _mvFormat, ImageAspectFlags.ColorBit, 1);

            (_depthImage, _depthMemory) = _ctx.CreateImage((uint)w, (uint)h, Format.R32Sfloat, ImageTiling.Optimal,
                storage, MemoryPropertyFlags.DeviceLocalBit);
            _depthView = _ctx.CreateImageView(_depthImage, Format.R32Sfloat, ImageAspectFlags.ColorBit, 1);

            (_reactiveImage, _reactiveMemory) = _ctx.CreateImage((uint)w, (uint)h, _reactiveFormat, ImageTiling.Optimal,
                storage, MemoryPropertyFlags.DeviceLocalBit);
            _reactiveView = _ctx.CreateImageView(_reactiveImage, _reactiveFormat, ImageAspectFlags.ColorBit, 1);

            (_outImage, _outMemory) = _ctx.CreateImage((uint)w, (uint)h, _outFormat, ImageTiling.Optimal,
                storage | ImageUsageFlags.TransferSrcBit, MemoryPropertyFlags.DeviceLocalBit);
            _outView = _ctx.CreateImageView(_outImage, _outFormat, ImageAspectFlags.ColorBit, 1);

            // The sampler is created only once and survives image rebuilds.
            if (_nearest.Handle == 0)
                _nearest = _ctx.CreateSampler(Filter.Nearest, Filter.Nearest, SamplerAddressMode.ClampToEdge,
                    SamplerAddressMode.ClampToEdge, 1);

            _imgW = w;
            _imgH = h;
            // A fresh output image starts Undefined, so Record must transition it from that layout
            // on first use.
            _outInitialized = false;
        }
        catch (Exception e)
        {
            // Partial creation is cleaned up. The Fail call makes the failure permanent even when
            // it was caused by a temporary allocation problem.
            Fail($"изображения {w}x{h} не созданы ({e.Message})");
            DestroyImages(deferred: true);
            return false;
        }

        // New prep images are moved from Undefined to ShaderReadOnlyOptimal, the layout Record's
        // first barrier takes as their old layout. The output image is left to Record.
        var toReadable = stackalloc ImageMemoryBarrier[3];
        toReadable[0] = Barrier(_mvImage, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal, 0,
            AccessFlags.ShaderReadBit);
        toReadable[1] = Barrier(_depthImage, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal, 0,
            AccessFlags.ShaderReadBit);
        toReadable[2] = Barrier(_reactiveImage, ImageLayout.Undefined, ImageLayout.ShaderReadOnlyOptimal, 0,
            AccessFlags.ShaderReadBit);
        _ctx.Api.CmdPipelineBarrier(cmd, PipelineStageFlags.TopOfPipeBit, PipelineStageFlags.ComputeShaderBit, 0,
            0, null, 0, null, 3, toReadable);
        return true;
    }

    /// <summary>
    /// A format qualifies only when optimal tiling supports both storage and sampled use, since
    /// each prep image is written by the shader and then read by the library.
    /// </summary>
    private unsafe bool SupportsStorage(Format f)
    {
        _ctx.Api.GetPhysicalDeviceFormatProperties(_ctx.PhysicalDevice, f, out var props);
        return (props.OptimalTilingFeatures & FormatFeatureFlags.StorageImageBit) != 0 &&
               (props.OptimalTilingFeatures & FormatFeatureFlags.SampledImageBit) != 0;
    }

    /// <summary>
    /// Returns the first candidate the device supports, with its paired library code. If none
    /// qualifies it throws, naming the first candidate. For example, (R16G16Sfloat, R32G32Sfloat)
    /// yields R16G16Sfloat when supported.
    /// </summary>
    private Format PickStorageFormat(out uint ffxFormat, params (Format vk, uint ffx)[] candidates)
    {
        foreach (var (vk, ffx) in candidates)
        {
            if (!SupportsStorage(vk)) continue;
            ffxFormat = ffx;
            return vk;
        }

        throw new NotSupportedException("нет формата с Storage: " + candidates[0].vk);
    }

    /// <summary>
    /// deferred selects between queueing destruction through the context (during rebuilds and
    /// Release) and destroying at once (during Dispose). Every handle is reset to default either
    /// way.
    /// </summary>
    private void DestroyImages(bool deferred)
    {
        var vk = _ctx.Api;
        var device = _ctx.Device;

        if (_set.Handle != 0)
        {
            // On the immediate path the set is only forgotten. Dispose then destroys the whole
            // pool, which also releases its sets.
            if (deferred) _ctx.DeferFreeDescriptorSet(_pool, _set);
            _set = default;
            _setDepthView = _setColorView = _setMvView = 0;
        }

        void view(ref ImageView v)
        {
            if (v.Handle == 0) return;
            if (deferred) _ctx.DeferDestroyImageView(v); else vk.DestroyImageView(device, v, null);
            v = default;
        }

        void image(ref Image i, ref DeviceMemory m)
        {
            if (i.Handle != 0) { if (deferred) _ctx.DeferDestroyImage(i); else vk.DestroyImage(device, i, null); }
            if (m.Handle != 0)
            {
                if (deferred) _ctx.DeferFreeMemory(m);
                else
                {
                    vk.FreeMemory(device, m, null);
                    _ctx.RecordMemoryFreed(m.Handle);
                }
            }

            i = default;
            m = default;
        }

        view(ref _mvView);
        view(ref _depthView);
        view(ref _reactiveView);
        view(ref _outView);
        image(ref _mvImage, ref _mvMemory);
        image(ref _depthImage, ref _depthMemory);
        image(ref _reactiveImage, ref _reactiveMemory);
        image(ref _outImage, ref _outMemory);
        // The object-motion image follows the same deferred or immediate choice as these images.
        _objectMotion.DestroyImage(deferred);
        _imgW = _imgH = 0;
        _outInitialized = false;
    }


    /// <summary>
    /// Отдаёт контекст библиотеки и образы, когда апскейл больше не нужен. Владелец
    /// сбрасывается: при следующем запросе контекст будет новым, история — с нуля.
    /// </summary>
    internal void Release()
    {
        // Does nothing after Dispose, or when neither a context nor an output image is held.
        // Pipeline, layouts and sampler are kept for a later reuse.
        if (_disposed || (_ffx == nint.Zero && _outImage.Handle == 0)) return;
        Logger.Info("FSR 3: контекст и изображения {W}x{H} отданы — апскейл не нужен", _imgW, _imgH);
        RetireContext();
        DestroyImages(deferred: true);
        // With no owner, MayOwn accepts any key on the next frame.
        Owner = null;
    }

    // ---------- конвейер подготовки входов ----------

    private static bool IsSamplerBinding(uint binding) => binding < 3; // глубина сцены, цвет, векторы объектов

    /// <summary>
    /// Builds, only once, the descriptor set layout, the descriptor pool and the pipeline layout.
    /// Any failing call throws through Check, and the caller EnsurePipeline turns that into Fail.
    /// </summary>
    private void EnsureLayout()
    {
        if (_setLayout.Handle != 0) return;
        var vk = _ctx.Api;

        // Bindings 0–2 are combined image samplers (scene depth, color, object motion) and 3–5 are
        // storage images (motion, depth, reactive). They must match both the shader and EnsureSet.
        var bindings = stackalloc DescriptorSetLayoutBinding[6];
        for (uint i = 0; i < 6; i++)
            bindings[i] = new DescriptorSetLayoutBinding
            {
                Binding = i,
                DescriptorType = IsSamplerBinding(i) ? DescriptorType.CombinedImageSampler : DescriptorType.StorageImage,
                DescriptorCount = 1,
                StageFlags = ShaderStageFlags.ComputeBit
            };

        Check(vk.CreateDescriptorSetLayout(_ctx.Device, new DescriptorSetLayoutCreateInfo
        {
            SType = StructureType.DescriptorSetLayoutCreateInfo, BindingCount = 6, PBindings = bindings
        }, null, out _setLayout), "set layout");

        var poolSizes = stackalloc DescriptorPoolSize[2];
        // Each set uses 3 descriptors of each type, and FreeDescriptorSetBit lets EnsureSet and
        // DestroyImages free sets one by one. This lets up to 16 sets be live at once, including
        // those still waiting for deferred freeing.
        poolSizes[0] = new DescriptorPoolSize { Type = DescriptorType.CombinedImageSampler, DescriptorCount = 48 };
        poolSizes[1] = new DescriptorPoolSize { Type = DescriptorType.StorageImage, DescriptorCount = 48 };
        Check(vk.CreateDescriptorPool(_ctx.Device, new DescriptorPoolCreateInfo
        {
            SType = StructureType.DescriptorPoolCreateInfo,
            Flags = DescriptorPoolCreateFlags.FreeDescriptorSetBit,
            MaxSets = 16,
            PoolSizeCount = 2,
            PPoolSizes = poolSizes
        }, null, out _pool), "pool");

        var push = new PushConstantRange
            { StageFlags = ShaderStageFlags.ComputeBit, Offset = 0, Size = PushSize };
        // The field's address is pinned while the create info points at it.
        fixed (DescriptorSetLayout* sl = &_setLayout)
        Check(vk.CreatePipelineLayout(_ctx.Device, new PipelineLayoutCreateInfo
        {
            SType = StructureType.PipelineLayoutCreateInfo, SetLayoutCount = 1, PSetLayouts = sl,
            PushConstantRangeCount = 1, PPushConstantRanges = &push
        }, null, out _pipelineLayout), "pipeline layout");
    }

    private unsafe Pipeline EnsurePipeline()
    {
        // The existing pipeline is kept unless the motion or reactive storage format changed since
        // it was compiled.
        if (
            _pipeline.Handle != 0
            && _pipelineMvFormat == _mvFormat
            && _pipelineReactiveFormat == _reactiveFormat
        ) return _pipeline;

        try
        {
            EnsureLayout();
            // The old pipeline and module are destroyed through the deferred queue, because frames
            // already recorded may still reference them.
            if (_pipeline.Handle != 0)
            {
                var oldPipeline = _pipeline;
                var oldModule = _module;
                _ctx.DeferAction(() =>
                {
                    _ctx.Api.DestroyPipeline(_ctx.Device, oldPipeline, null);
                    _ctx.Api.DestroyShaderModule(_ctx.Device, oldModule, null);
                });
                _pipeline = default;
                _module = default;
            }

            // The GLSL embeds the chosen image formats. Per pixel it maps uv to clip space (y
            // flipped, depth remapped from 0..1 to -1..1), multiplies by the reprojection matrix,
            // and takes prevUv - uv when w is not near zero. It then optionally overrides that
            // with object motion, copies depth, and writes reactivity from the color alpha.
            string glsl = PrepShaderSource(GlslFormat(_mvFormat), GlslFormat(_reactiveFormat));
            var compile = _ctx.ShaderCompiler.Compile(glsl, ShaderStageType.Compute, Array.Empty<string>(),
                "vulkan1.3", "fsr3_prep");
            if (!compile.Success)
                throw new InvalidOperationException("shader compile failed: " + compile.Error);

            _module = _ctx.ShaderModuleFactory.CreateShaderModule(compile.Spirv);
            // The entry-point name is marshalled to unmanaged ANSI memory and freed in finally
            // after pipeline creation.
            var entry = Marshal.StringToHGlobalAnsi("main");
            try
            {
                var info = new ComputePipelineCreateInfo
                {
                    SType = StructureType.ComputePipelineCreateInfo,
                    Stage = new PipelineShaderStageCreateInfo
                    {
                        SType = StructureType.PipelineShaderStageCreateInfo,
                        Stage = ShaderStageFlags.ComputeBit,
                        Module = _module,
                        PName = (byte*)entry
                    },
                    Layout = _pipelineLayout
                };
                Check(_ctx.Api.CreateComputePipelines(_ctx.Device, _ctx.PipelineCache, 1, &info, null,
                    out var pipeline), "pipeline");
                _pipeline = pipeline;
                _pipelineMvFormat = _mvFormat;
                _pipelineReactiveFormat = _reactiveFormat;
                return pipeline;
            }
            finally
            {
                Marshal.FreeHGlobal(entry);
            }
        }
        catch (Exception e)
        {
            // Any compile or creation error disables the upscaler and returns a null pipeline,
            // which Record treats as a false result.
            Logger.Error(e, "FSR 3: конвейер подготовки входов не создан");
            Fail("конвейер подготовки: " + e.Message);
            return default;
        }
    }

    /// <summary>
    /// Returns the cached set unless one of the four bound views changed. Otherwise it frees the
    /// old set through the deferred queue and writes a new one.
    /// </summary>
    private unsafe DescriptorSet EnsureSet(ImageView depthView, Sampler depthSampler, VkTexture color)
    {

        var colorView = color.VkImageView;
        // When the object-motion pass has no view, binding 2 gets the color view, so every binding
        // in the set refers to a live view. The shader reads binding 2 only when params2.x is set.
        var objectMotionView = _objectMotion.View.Handle != 0 ? _objectMotion.View : colorView;
        // Нет своего образа векторов объектов — в привязку идёт цвет как заглушка.
        if (_set.Handle != 0 && _setDepthView == depthView.Handle && _setColorView == colorView.Handle &&
            _setMvView == _mvView.Handle && _setObjectMotionView == objectMotionView.Handle)
            return _set;
        if (_set.Handle != 0) { _ctx.DeferFreeDescriptorSet(_pool, _set); _set = default; }

        var layout = _setLayout;
        var alloc = new DescriptorSetAllocateInfo
        {
            SType = StructureType.DescriptorSetAllocateInfo, DescriptorPool = _pool,
            DescriptorSetCount = 1, PSetLayouts = &layout
        };
        // An allocation failure is not fatal: Record only skips the frame and tries again on the
        // next call.
        var rc = _ctx.Api.AllocateDescriptorSets(_ctx.Device, &alloc, out var set);
        if (rc != Result.Success)
        {
            Logger.Error("FSR 3: AllocateDescriptorSets failed: {Result}", rc);
            return default;
        }

        // Binding 0 keeps the caller's depth sampler, while color and object motion use the
        // nearest sampler. Both are read with texelFetch. Storage bindings are declared in
        // General, the layout Record moves them to before the dispatch.
        var imgs = stackalloc DescriptorImageInfo[6];
        imgs[0] = new DescriptorImageInfo
        {
            Sampler = depthSampler, ImageView = depthView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imgs[1] = new DescriptorImageInfo
        {
            Sampler = _nearest, ImageView = colorView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal
        };
        imgs[2] = new DescriptorImageInfo
        {
            Sampler = _nearest, ImageView = objectMotionView, ImageLayout = ImageLayout.ShaderReadOnlyOptimal // резерв
        };
        imgs[3] = new DescriptorImageInfo { ImageView = _mvView, ImageLayout = ImageLayout.General };
        imgs[4] = new DescriptorImageInfo { ImageView = _depthView, ImageLayout = ImageLayout.General };
        imgs[5] = new DescriptorImageInfo { ImageView = _reactiveView, ImageLayout = ImageLayout.General };

        var writes = stackalloc WriteDescriptorSet[6];
        for (uint i = 0; i < 6; i++)
            writes[i] = new WriteDescriptorSet
            {
                SType = StructureType.WriteDescriptorSet, DstSet = set, DstBinding = i, DescriptorCount = 1,
                DescriptorType = IsSamplerBinding(i) ? DescriptorType.CombinedImageSampler : DescriptorType.StorageImage,
                PImageInfo = &imgs[i]
            };
        _ctx.Api.UpdateDescriptorSets(_ctx.Device, 6, writes, 0, null);

        // Cache keys are stored only after a successful write, so a failed allocation leaves no
        // set and the next call retries.
        _set = set;
        _setDepthView = depthView.Handle;
        _setColorView = colorView.Handle;
        _setMvView = _mvView.Handle;
        _setObjectMotionView = objectMotionView.Handle;
        return set;
    }

    // ---------- шейдер подготовки ----------

    private static string GlslFormat(Format f) => f switch
    {
        Format.R16G16Sfloat => "rg16f",
        Format.R32G32Sfloat => "rg32f",
        Format.R8Unorm => "r8",
        Format.R16Sfloat => "r16f",
        _ => "r32f"
    };

    /// <summary>
    /// GLSL подготовки входов: векторы движения перепроекцией глубины (или свои векторы сдвинутых
    /// мешей), глубина и реактивная маска по альфа-каналу цвета.
    /// </summary>
    internal static string PrepShaderSource(string mvFormat, string reactiveFormat) =>
        $@"#version 450
// Подготовка входов FSR 3.1.
layout(local_size_x = {GroupSize}, local_size_y = {GroupSize}) in;
layout(set = 0, binding = 0) uniform sampler2D srcDepth;
layout(set = 0, binding = 1) uniform sampler2D srcColor;
layout(set = 0, binding = 2) uniform sampler2D objectMotion; // свои векторы сдвинутых мешей
layout(set = 0, binding = 3, {mvFormat}) uniform writeonly image2D outMotion;
layout(set = 0, binding = 4, r32f) uniform writeonly image2D outDepth;
layout(set = 0, binding = 5, {reactiveFormat}) uniform writeonly image2D outReactive;
layout(push_constant) uniform PC
{{
    mat4 reproj;   // клип этого кадра -> клип прошлого (без сдвига)
    vec4 params;   // x, y — размер кадра; z — перепроецировать (1); w — реактивность приборов
    vec4 params2;  // x — в кадре есть свои векторы объектов (1)
}} pc;

void main()
{{
    ivec2 p = ivec2(gl_GlobalInvocationID.xy);
    ivec2 size = ivec2(pc.params.xy);
    if (p.x >= size.x || p.y >= size.y)
        return;
    float d = texelFetch(srcDepth, p, 0).r;
    vec2 uv = (vec2(p) + 0.5) / vec2(size);
    vec2 mv = vec2(0.0);
    if (pc.params.z > 0.5)
    {{
        vec4 clip = vec4(uv.x * 2.0 - 1.0, 1.0 - uv.y * 2.0, d * 2.0 - 1.0, 1.0);
        vec4 prev = pc.reproj * clip;
        if (abs(prev.w) > 1e-12)
        {{
            vec2 prevUv = vec2(prev.x / prev.w * 0.5 + 0.5, 0.5 - prev.y / prev.w * 0.5);
            mv = prevUv - uv;
        }}
    }}
    // Сдвинутый меш (модальный G, гизмо, анимация, голова GDTF) — свой вектор: и камера, и объект.
    if (pc.params2.x > 0.5)
    {{
        vec4 om = texelFetch(objectMotion, p, 0);
        if (om.b > 0.5)
            mv = om.rg;
    }}
    imageStore(outMotion, p, vec4(mv, 0.0, 0.0));
    imageStore(outDepth, p, vec4(d, 0.0, 0.0, 0.0));

    // Реактивность: помощник (альфа < 0, BloomMask.HelperAlpha) — только этот кадр; прибор и луч
    // (полоса приборов, BloomMask.FixtureBandMin) — почти только этот: DMX меняет их каждый кадр.
    float a = texelFetch(srcColor, p, 0).a;
    float r = a < 0.0 ? 1.0 : (a >= 0.9 ? pc.params.w : 0.0);
    imageStore(outReactive, p, vec4(r, 0.0, 0.0, 0.0));
}}
".ReplaceLineEndings("\r\n");

    // ---------- вспомогательное ----------

    private static ImageMemoryBarrier Barrier(Image image, ImageLayout oldLayout, ImageLayout newLayout,
        AccessFlags src, AccessFlags dst)
        => new()
        {
            SType = StructureType.ImageMemoryBarrier,
            OldLayout = oldLayout,
            NewLayout = newLayout,
            SrcQueueFamilyIndex = Vk.QueueFamilyIgnored,
            DstQueueFamilyIndex = Vk.QueueFamilyIgnored,
            Image = image,
            SubresourceRange = new ImageSubresourceRange
            {
                AspectMask = ImageAspectFlags.ColorBit, BaseMipLevel = 0, LevelCount = 1, BaseArrayLayer = 0,
                LayerCount = 1
            },
            SrcAccessMask = src,
            DstAccessMask = dst
        };

    /// <summary>
    /// Turns a non-success Vulkan result into an exception naming the step. Exceptions from
    /// EnsureLayout's calls end in EnsurePipeline's catch.
    /// </summary>
    private static void Check(Result r, string what)
    {
        if (r != Result.Success) throw new InvalidOperationException($"FSR 3: {what} failed: {r}");
    }

    // ---------- освобождение ----------

    public void Dispose()
    {
        // Dispose runs only once; later calls return immediately.
        if (_disposed) return;
        _disposed = true;

        var vk = _ctx.Api;
        var device = _ctx.Device;

        // Unlike RetireContext, the context is destroyed at once, not through the deferred queue.
        if (_ffx != nint.Zero)
        {
            try
            {
                FfxApi.DestroyContext(ref _ffx);
            }
            catch (Exception e)
            {
                Logger.Warn("FSR 3: ffxDestroyContext — {Msg}", e.Message);
            }

            _ffx = nint.Zero;
        }


        // Destroys the images, views and memory at once, not through the deferred queue.
        DestroyImages(deferred: false);
        _objectMotion.Dispose();
        // The pool is destroyed through the context helper, which also releases any sets still
        // allocated from it.
        if (_pool.Handle != 0) _ctx.DestroyDescriptorPoolNow(_pool);
        if (_pipeline.Handle != 0) vk.DestroyPipeline(device, _pipeline, null);
        if (_pipelineLayout.Handle != 0) vk.DestroyPipelineLayout(device, _pipelineLayout, null);
        if (_setLayout.Handle != 0) vk.DestroyDescriptorSetLayout(device, _setLayout, null);
        if (_module.Handle != 0) vk.DestroyShaderModule(device, _module, null);
        if (_nearest.Handle != 0) vk.DestroySampler(device, _nearest, null);
        _pool = default;
        _pipeline = default;
        _pipelineLayout = default;
        _setLayout = default;
        _module = default;
        _nearest = default;
    }
}
