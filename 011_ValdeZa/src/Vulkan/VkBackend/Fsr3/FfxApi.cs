using System.Runtime.InteropServices;
namespace ValdeZa.Vulkan.VkBackend.Fsr3;

/// <summary>
/// Сырой C ABI FidelityFX API 1.1.1 (AMD FSR 3 Vulkan-бэкенд): загрузка
/// <c>amd_fidelityfx_vk.dll</c> вендора и её единственная точка <c>ffxQuery</c>.
/// Экспорты самой DLL; без неё Платформа работает как раньше и жалуется на
/// «недоступно». Входим лишь в то, что нужно AA 8 / апскейлеру.
/// Магические числа соответствуют <c>ffx_api.h/ffx_upscale.h/ffx_api_types.h</c>
/// поставляемой библиотеки версии 1.1.1.8.
/// </summary>
internal static unsafe partial class FfxApi
{
    // --- процедуры библиотеки (единственные) ---

    internal const string DllName = "amd_fidelityfx_vk.dll";

    // --- коды и флаги API ---

    /// <summary>FFX_API_RETURN_OK.</summary>
    internal const uint ReturnOk = 0u;

    /// <summary>FFX_API_CREATE_CONTEXT_DESC_TYPE_BACKEND_VK.</summary>
    internal const ulong CreateContextDescTypeBackendVk = 0x0003u;

    /// <summary>FFX_API_CREATE_CONTEXT_DESC_TYPE_UPSCALE (из ffx_upscale.h).</summary>
    internal const ulong CreateContextDescTypeUpscale = 0x00010000u;

    /// <summary>FFX_API_DISPATCH_DESC_TYPE_UPSCALE (из ffx_upscale.h).</summary>
    internal const ulong DispatchDescTypeUpscale = 0x00010001u;

    /// <summary>FFX_API_QUERY_DESC_TYPE_GET_PROVIDER_VERSION.</summary>
    internal const ulong QueryDescTypeGetProviderVersion = 0x0006u;

    /// <summary>flags апскейла: широкая HDR-картинка (FFX_UPSCALE_ENABLE_HIGH_DYNAMIC_RANGE).</summary>
    internal const uint UpscaleEnableHdr = 1u << 0;

    /// <summary>flags апскейла: переменное разрешение классом FSR
    /// (FFX_UPSCALE_ENABLE_DYNAMIC_RESOLUTION).</summary>
    internal const uint UpscaleEnableDynamicResolution = 1u << 6;

    /// <summary>flags апскейла: внутренние проверки библиотеки — ценой скорости,
    /// ради сообщений об отказах (FFX_UPSCALE_ENABLE_DEBUG_CHECKING).</summary>
    internal const uint UpscaleEnableDebugChecking = 1u << 7;

    // --- форматы ресурсов (FfxApiSurfaceFormat) ---

    internal const uint FormatUnknown = 0u;
    /// <summary>
    /// These numbers are FfxApiSurfaceFormat values that the library reads as they are, so changing
    /// one makes the library read a resource in another format.
    /// </summary>
    internal const uint FormatR16G16B16A16Float = 4u;
    internal const uint FormatR32G32Float = 6u;
    internal const uint FormatR8G8B8A8Unorm = 10u;
    internal const uint FormatR16G16Float = 18u;
    internal const uint FormatR16Float = 21u;
    internal const uint FormatR8Unorm = 25u;
    internal const uint FormatR32Float = 28u;

    // --- типы, использование и состояния ресурсов ---

    internal const uint ResourceTypeTexture2D = 2u;
    /// <summary>
    /// Usage and state values go into Resource.Description.Usage and Resource.State just as they
    /// are written here.
    /// </summary>
    internal const uint UsageReadOnly = 0u;
    internal const uint UsageUav = 2u;
    internal const uint StateComputeRead = 4u;
    internal const uint StatePixelRead = 8u;
    /// <summary>
    /// This is the bitwise OR of the two read states, 8 | 4 = 12, so a resource can be read by
    /// pixel and compute work alike.
    /// </summary>
    internal const uint StatePixelComputeRead = StatePixelRead | StateComputeRead;
    // --- состояние загрузки ---

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Gate guards _tried, _lib, _loadError and LoadedFrom. EnsureLoaded, LoadError and
    /// ForgetFailedLoadForTests all take it, so load state is never seen half written.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Once this is true, EnsureLoaded returns the cached outcome and does not search again. Only
    /// ForgetFailedLoadForTests can clear it, and only after a failure.
    /// </summary>
    private static bool _tried;
    private static nint _lib;
    private static nint _vkGetDeviceProcAddr;
    private static string _loadError = "";
    /// <summary>
    /// The variable is read once, when the type initialises, so changing it later in the process
    /// has no effect.
    /// </summary>
    private static readonly bool TraceProcAddr = Environment.GetEnvironmentVariable("LS_FSR3_TRACE_PROCADDR") == "1";

    /// <summary>Путь загрузки файла: та же честная ошибка, какой
    /// первичная загрузка отчитывается в <c>/health</c> — иначе ручная загрузка
    /// на битый файл молчала бы (разрешения 1.2).</summary>
    internal static string LoadError
    {
        // The lock keeps the reader from seeing the error text while EnsureLoaded is still
        // replacing it.
        get { lock (Gate) return _loadError; }
    }

    // ------------------------------------------------------------------
    // Отображение расширений устройства.
    //
    // Библиотека вендора ffxCreateContext берёт имена «коротких» расширений
    // Vulkan (VK_KHR_copy_commands2) и спрашивает у вызывающего
    // vkGetDeviceProcAddr ПОД ЭТИМ ИМЕНЕМ. Но в Vulkan 1.3 эти расширения —
    // голубиные дыры: короткое имя в vkEnumerateDeviceExtensionProperties
    // недоступно, а переносимый путь вендора (VK_EXT_force_vk_ext_declarations)
    // песочница NVIDIA запрещает. В итоге ffxCreateContext возвращал NoExtension,
    // сессия бэкенда не создавалась и композиция FSR 3 не работала вовсе.
    // ------------------------------------------------------------------

    /// <summary>
    /// Короткие расширения, вошедшие в Vulkan 1.1 без исключения: если устройство
    /// заявляет Vulkan 1.1 и указывает в vkGetDeviceProcAddr одну из этих точек,
    /// реализация вернёт указатель на ядро — даже если драйвер утвердил только
    /// _EXT/_KHR-расширения (которые содержат то же: альясы _EXT<->_KHR берутся из
    /// них напрямую, _KHR<->core — из <see cref="CorePromotedKhr"/>).
    /// </summary>
    private static readonly string[] CorePromotedKhr =
    [
        "vkGetBufferMemoryRequirements2KHR", "vkGetImageMemoryRequirements2KHR",
        "vkGetImageSparseMemoryRequirements2KHR", "vkBindBufferMemory2KHR",
        "vkBindImageMemory2KHR", "vkGetDeviceBufferMemoryRequirementsKHR",
        "vkGetDeviceImageMemoryRequirementsKHR", "vkCmdPipelineBarrier2KHR",
        "vkQueueSubmit2KHR", "vkCmdCopyBuffer2KHR", "vkCmdCopyImage2KHR",
        "vkCmdBeginRenderingKHR", "vkCmdEndRenderingKHR",
        "vkGetSemaphoreCounterValueKHR", "vkWaitSemaphoresKHR", "vkSignalSemaphoreKHR",
        "vkGetBufferDeviceAddressKHR", "vkTrimCommandPoolKHR",
        "vkCreateDescriptorUpdateTemplateKHR", "vkDestroyDescriptorUpdateTemplateKHR",
        "vkUpdateDescriptorSetWithTemplateKHR",
        "vkCreateRenderPass2KHR", "vkCmdBeginRenderPass2KHR",
        "vkCmdNextSubpass2KHR", "vkCmdEndRenderPass2KHR",
        "vkCmdDrawIndirectCountKHR", "vkCmdDrawIndexedIndirectCountKHR",
        "vkResetQueryPoolEXT",
    ];

    /// <summary>Alias ядра для <c>vkXxxKHR</c> ффцы из <see cref="CorePromotedKhr"/>; иначе null.</summary>
    internal static string? CoreAliasOf(string name)
    {
        // Only names longer than five characters that end in "KHR" (ordinal comparison) are looked
        // up. Null, short and other names give null.
        if (name is null || name.Length <= 5 || !name.EndsWith("KHR", StringComparison.Ordinal))
        {
            return null;
        }
        // The match must be exact, and the alias is the name without its last three characters,
        // e.g. "vkCmdCopyBuffer2KHR" -> "vkCmdCopyBuffer2".
        return System.Array.IndexOf(CorePromotedKhr, name) >= 0
            ? name[..^3]
            : null;
    }

    /// <summary>Путь ручной загрузки: первичный <see cref="EnsureLoaded"/>
    /// уже выставил <c>_tried</c> — без этого сброса повторный вызов молчал бы,
    /// даже когда диск уже смонтирован. Сбрасывает только неудачу: живой
    /// дескриптор библиотеки нельзя перезагружать поверх (разрешения 1.2).</summary>
    internal static void ForgetFailedLoadForTests()
    {
        lock (Gate)
        {
            // A library that loaded stays loaded, so _tried is cleared only when no handle is
            // held.
            if (_lib == nint.Zero)
            {
                _tried = false;
            }
        }
    }

    /// <summary>
    /// Загружает библиотеку при первом обращении. Возвращает <c>false</c>, когда её
    /// нет: тогда бэкенд FSR 3 не создаётся, проход композиции не собирается, и
    /// Платформа сообщает «недоступно», как и до всего этого.
    /// </summary>
    internal static bool EnsureLoaded()
    {
        lock (Gate)
        {
            // Later calls return the first outcome, success or failure, without touching the disk.
            if (_tried)
            {
                return _lib != nint.Zero;
            }
            // This is set before the try, so a load that throws also counts as tried and is not
            // retried on its own.
            _tried = true;
            try
            {
                // LS_DISABLE_FSR3=1 — задуманный оператором откат без пересборки.
                if (Environment.GetEnvironmentVariable("LS_DISABLE_FSR3") == "1")
                {
                    _loadError = "LS_DISABLE_FSR3=1";
                    return false;
                }
                foreach (var candidate in CandidatePaths())
                {
                    // Empty or missing paths are skipped without recording an error. Only the
                    // not-found message below reports them.
                    if (string.IsNullOrEmpty(candidate) || !File.Exists(candidate))
                    {
                        continue;
                    }
                    nint handle;
                    // A file that exists but will not load moves on to the next candidate and
                    // leaves _loadError as it is.
                    if (!NativeLibrary.TryLoad(candidate, out handle))
                    {
                        continue;
                    }
                    if (!Bind(handle))
                    {
                        // The handle is freed before the next candidate is tried, so a library
                        // without the exports is not left loaded.
                        NativeLibrary.Free(handle);
                        // The first export failure is kept. Later candidates do not overwrite the
                        // reason that was recorded first.
                        _loadError = string.IsNullOrEmpty(_loadError)
                            ? candidate + ": экспорты FFX API не найдены"
                            : _loadError;
                        continue;
                    }
                    _lib = handle;
                    LoadedFrom = candidate;
                    // Success clears any error left by earlier candidates, so LoadError is empty
                    // exactly when the library is loaded.
                    _loadError = "";
                    Logger.Info("FSR 3: библиотека FidelityFX загружена — {Path}", candidate);
                    return true;
                }
                // An earlier export failure takes priority over the generic not-found text, which
                // names the base directory that was searched.
                _loadError = string.IsNullOrEmpty(_loadError)
                    ? "amd_fidelityfx_vk.dll не найдена ни рядом с программой ("
                        + AppContext.BaseDirectory + "), ни в папке FidelityFX"
                    : _loadError;
                Logger.Info("FSR 3 недоступен: {Reason}", _loadError);
                return false;
            }
            catch (Exception exception)
            {
                // Any exception in the search ends it as a failure with its message. _tried stays
                // true.
                _loadError = exception.Message;
                Logger.Warn("FSR 3: библиотека FidelityFX не загрузилась ({Msg})",
                    exception.Message);
                return false;
            }
        }
    }

    /// <summary>Путь к рантайму FSR 3, который библиотека загрузила в
    /// последний раз; пусто, пока не загружена. В <c>/health</c> он показан!
    /// иначе неподписанная заглушка на месте настоящей тоже выглядит
    /// «загружено» (разрешения 1.2).</summary>
    internal static string LoadedFrom { get; private set; } = "";

    /// <summary>
    /// Кандидаты в порядке: переменная (диагностика), рядом с процессом, папка
    /// FidelityFX (библиотека вендора лежит в своей же иерархии, где внутренние
    /// загрузки ищет её проводник), и ещё на уровень глубже — раскладку
    /// FidelityFX SDK, которые знает их клиентский список поиска.
    /// </summary>
    private static IEnumerable<string> CandidatePaths()
    {
        return CandidatePaths(AppContext.BaseDirectory ?? "",
            Environment.GetEnvironmentVariable("LS_FFX_VK_DLL"));
    }

    /// <summary>Порядок кандидатов от переданных источников — испытываемый
    /// разбор без настоящей FSR-библиотеки на диске (разрешения 1.2).</summary>
    internal static IEnumerable<string> CandidatePaths(string baseDir,
        string? envPath)
    {
        // An explicit path from the environment is tried first, ahead of every built-in location.
        if (!string.IsNullOrEmpty(envPath))
        {
            yield return envPath;
        }
        yield return Path.Combine(baseDir, DllName);
        // The DLL directly inside FidelityFX is yielded here. CollectNested lists only subfolders,
        // so it never yields this path again.
        var ffxDir = Path.Combine(baseDir, "FidelityFX");
        yield return Path.Combine(ffxDir, DllName);
        // Paths are collected into a list because C# forbids yield return inside a try that has a
        // catch clause.
        List<string>? found = null;
        try
        {
            if (Directory.Exists(ffxDir))
            {
                found = new List<string>();
                CollectNested(ffxDir, 0, found);
                // Sorting makes the order stable and case-insensitive, whatever order the file
                // system enumerates in.
                found.Sort(StringComparer.OrdinalIgnoreCase);
            }
        }
        catch (Exception exception)
        {
            // If the walk throws after it started, the paths found so far are still yielded,
            // unsorted.
            Logger.Warn("FSR 3: обход папки {Dir} не удался ({Msg})", ffxDir,
                exception.Message);
        }
        if (found is not null)
        {
            foreach (var path in found)
            {
                yield return path;
            }
        }
    }

    private static void CollectNested(string dir, int depth, List<string> found)
    {
        // The walk stops at depth 4, so it reaches subfolders at most four levels below
        // FidelityFX.
        if (depth >= 4)
        {
            return;
        }
        foreach (var sub in Directory.EnumerateDirectories(dir))
        {
            var candidate = Path.Combine(sub, DllName);
            if (File.Exists(candidate))
            {
                found.Add(candidate);
            }
            CollectNested(sub, depth + 1, found);
        }
    }

    // ------------------------------------------------------------------
    // Callback-делегат — единственный, нужный AA 8 (разрешения 1.2): библиотека
    // —сторонний C-код; любое исключение внутри него обязано пересечь границу
    // вызова и стать только записью журнала.
    // ------------------------------------------------------------------

    /// <summary>FfxApiMessage из ffx_types.h: вендор ссылается по адресу метода
    /// класса (UnmanagedCallersOnly обязан быть статическим и невиртуальным).
    /// Расходная книга «может закончиться видеопамяти» тоже приходит этими
    /// текстовыми сообщениями — как и у всех остальных: отдельный канал её
    /// не дублирует.</summary>
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
    internal static unsafe void OnMessage(uint type, char* message)
    {
        // An exception must not leave an UnmanagedCallersOnly method, because it cannot cross into
        // native code. Every failure ends in the empty catch.
        try
        {
            // new string(char*) reads UTF-16 up to the first zero char. A null pointer gives an
            // empty text.
            var text = message == null ? "" : new string(message);
            // Type 0 is logged as a warning and every other type as info.
            if (type == 0u)
            {
                Logger.Warn("FSR 3 (FFX): {Message}", text);
            }
            else
            {
                Logger.Info("FSR 3 (FFX): {Message}", text);
            }
        }
        catch
        {
            // Границу нельзя пересечь исключением: сообщение всё равно потеряно.
        }
    }

    /// <summary>Двумерная текстура Vulkan как ресурс FFX: один слой, один мип.</summary>
    internal static Resource Texture2D(ulong vkImage, uint format, int width, int height, uint usage, uint state)
    {
        // The VkImage handle becomes the FFX resource handle. Width and height are cast to uint
        // without a check, so a negative size wraps to a huge value.
        return new Resource
        {
            Handle = (nint)vkImage,
            Description = new ResourceDescription
            {
                Type = ResourceTypeTexture2D,
                Format = format,
                Width = (uint)width,
                Height = (uint)height,
                Depth = 1u,
                MipCount = 1u,
                Flags = 0u,
                Usage = usage,
            },
            State = state,
        };
    }

    // ------------------------------------------------------------------
    // Структуры (порядок полей — как в ffx_upscale.h и ffx_api_vk.h).
    // AFFX_TYPEDEF заголовка записи — двойное слово 0 после тегового qword.
    // ------------------------------------------------------------------

    /// <summary>FfxApiHeader: 64-битный тег типа + указатель на следующую запись,
    /// а дальше структура посимвольно, со своим выравниванием.</summary>
    internal struct Header
    {
        /// <summary>
        /// Structs here use the default sequential layout, so field order and types must match the
        /// C headers exactly or the library reads the wrong bytes.
        /// </summary>
        public ulong Type;
        public nint PNext;
    }

    /// <summary>FfxApiResourceDescription: тип и формат ресурса + его габариты и
    /// флаги использования (FfxApiResourceUsage).</summary>
    internal struct ResourceDescription
    {
        public uint Type;
        public uint Format;
        public uint Width;
        public uint Height;
        public uint Depth;
        public uint MipCount;
        public uint Flags;
        public uint Usage;
    }

    /// <summary>FfxApiResource: живой Vulkan-дескриптор
    /// (FFX_API_EFFECT_RESOURCE_TYPE_XXX = n) + его описание + текущее состояние
    /// (FfxApiResourceState). Вендор ведёт барьеры открытия/закрытия прохода сам —
    /// при <c>FFX_UPSCALE_ENABLE_DEBUG_CHECKING</c> по заявленному состоянию.</summary>
    internal struct Resource
    {
        /// <summary>
        /// The handle is pointer-sized, which makes this struct's size and alignment differ between
        /// 32-bit and 64-bit processes.
        /// </summary>
        public nint Handle;
        public ResourceDescription Description;
        public uint State;
    }

    /// <summary>FfxApiCreateContextDescUpscale: поддерживаемые потолки
    /// габаритов отрисовки и растянутого кадра; сообщения — тем же callback-делегатом,
    /// что и бэкенд (тексты — из ffx_upscale.h 1.1.1.8).</summary>
    internal struct CreateContextDescUpscale
    {
        public Header Header;
        public uint Flags;
        public Dimensions2D MaxRenderSize;
        public Dimensions2D MaxUpscaleSize;
        public nint FpMessage;
    }

    /// <summary>FfxApiCreateContextDescBackendVK: дескриптор устройства Vulkan
    /// (<c>FFX_API_CREATE_CONTEXT_DESC_TYPE_BACKEND_VK</c>); инстанса и очереди
    /// вендору не нужно — у v1.1.1.8 те же 32 байта, что и у прежней 1.1.0
    /// (PhysicalDevice уже шёл вторым полем).</summary>
    internal struct CreateBackendVkDesc
    {
        public Header Header;
        public nint VkDevice;
        public nint VkPhysicalDevice;
        public nint VkDeviceProcAddr;
    }

    /// <summary>FfxApiFloatCoords2D: пиксели КАДРА — смещение камеры.</summary>
    internal struct FloatCoords2D
    {
        public float X;
        public float Y;
    }

    /// <summary>FfxApiDimensions2D: ширина и высота в пикселях.</summary>
    internal struct Dimensions2D
    {
        public uint Width;
        public uint Height;
    }

    /// <summary>FfxApiDispatchDescUpscale — описание прохода апскейла 1.1.1.8
    /// (лёгкая наложка на libamd_fidelityfx_upscaler): форма с
    /// ffx_upscale.h этой версии, чтобы библиотека создавалась и рассчитывала
    /// сдвиги прореживания. Прежнее 1.1.1 общий префикс до
    /// <c>CommandList</c> (16+64+8 байт) совпадает — готовилось с самого
    /// начала. Порядок полей — как в заголовке, тот же соглашенный AFFX_TYPEDEF.</summary>
    internal struct DispatchDescUpscale
    {
        public Header Header;
        public nint CommandList;
        public Resource Color;
        public Resource Depth;
        public Resource MotionVectors;
        public Resource Exposure;
        public Resource Reactive;
        public Resource TransparencyAndComposition;
        public Resource Output;
        public FloatCoords2D JitterOffset;
        public FloatCoords2D MotionVectorScale;
        public Dimensions2D RenderSize;
        public Dimensions2D UpscaleSize;
        /// <summary>
        /// A C bool is one byte, so these flags are byte and not C# bool. Non-zero means true.
        /// </summary>
        public byte EnableSharpening;
        public float Sharpness;
        public float FrameTimeDelta;
        public float PreExposure;
        /// <summary>
        /// Like EnableSharpening, Reset is one byte, and non-zero makes the library drop its
        /// history for this frame.
        /// </summary>
        public byte Reset;
        public float CameraNear;
        public float CameraFar;
        public float CameraFovAngleVertical;
        /// <summary>Нулевой множитель делал
        /// <c>motionVectorScaleX/Y = 0/0</c> (ffx_fsr3upscaler.cpp, Dispatch) —
        /// вектора, деление и вирап выкидывались, движущиеся предметы
        /// оставались на экране. По умолчанию 1 (справочник: unused).</summary>
        public float ViewSpaceToMetersFactor;
        /// <summary>
        /// Flags sits last. Adding a field before it would shift every offset after that field.
        /// </summary>
        public uint Flags;
    }

    // --- описание запроса (diag-путь) ---

    /// <summary>FfxApiQueryDescGetProviderVersion: запрос названия и версии
    /// реализации библиотеки (<c>FFX_API_QUERY_DESC_TYPE_GET_PROVIDER_VERSION</c>):
    /// диагностика из лога.</summary>
    internal struct QueryGetProviderVersion
    {
        public Header Header;
        /// <summary>
        /// The library fills these fields in. VersionName is a native pointer that must be read as
        /// a string.
        /// </summary>
        public ulong VersionId;
        public nint VersionName;
    }

}
