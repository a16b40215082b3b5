/*
 * Keeps the Vulkan context's caches and pools: it saves the pipeline cache to disk and disables it
 * after device loss, checks for graphics pipeline libraries and pipeline executable statistics,
 * sets up ray query, and holds registries keyed by handle for render pass recipes, serials, sample
 * counts and named render surfaces. Staging and draw buffers move from an available list to an
 * in-flight list when rented, and are returned by release or bulk recycle. Large staging buffers
 * left idle are destroyed during recycling. Both pools share _poolLock, and the pipeline-cache
 * save and its invalidation share _pipelineCacheSaveLock, so each of those pairs runs one at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NLog;
using Silk.NET.Core.Native;
using Silk.NET.Vulkan;
using Silk.NET.Vulkan.Extensions.KHR;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.Utility;
using Buffer = Silk.NET.Vulkan.Buffer;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed partial class VkContext : IDisposable, IGpuZoneProfiler
    {
        /// <summary>
        /// После потери устройства содержимое кэша конвейеров считаем подозрительным: кэш инвалидируется
        /// и в этом сеансе больше не пишется. Следующий запуск начнёт со свежего кэша.
        /// </summary>
        internal void DiscardPipelineCacheAfterDeviceLost(string reason)
        {
            // The flag makes the method run once: a second call returns here and leaves both the
            // file and LastPipelineCacheInvalidation unchanged.
            if (_pipelineCacheDiscarded)
                return;
            // Set before the path check, so SavePipelineCache refuses to write for the rest of the
            // session even when no cache file is configured.
            _pipelineCacheDiscarded = true;

            var path = _pipelineCacheFilePath;
            if (string.IsNullOrEmpty(path))
            {
                // With no path there is no file to invalidate, so the outcome is recorded as
                // Disabled and nothing is logged.
                LastPipelineCacheInvalidation = PipelineCacheInvalidation.Disabled;
                return;
            }

            // Под замком сохранения: иначе идущее сохранение может записать кэш уже после инвалидации.
            lock (_pipelineCacheSaveLock)
            {
                // The outcome is stored whether or not invalidation worked, so callers can read
                // LastPipelineCacheInvalidation after either branch below.
                var outcome = PipelineCacheInvalidator.Invalidate(path);
                LastPipelineCacheInvalidation = outcome;

                // A successful invalidation is logged at Warn and a failed one at Error; both
                // messages include the reason, the outcome text and the path.
                if (outcome.Invalidated)
                    Logger.Warn("PipelineCache: устройство потеряно ({Reason}) — кэш конвейеров инвалидирован ({Result}), в этом сеансе он не пишется: следующий запуск соберёт конвейеры заново ({Path})",
                                reason, outcome.Describe(), path);
                else
                    Logger.Error("PipelineCache: устройство потеряно ({Reason}) — кэш конвейеров инвалидировать НЕ удалось ({Result}); запуск восстановления его всё равно не прочитает ({Path})",
                                 reason, outcome.Describe(), path);
            }
        }

        /// <summary>
        /// Saving uses the Vulkan two-call pattern (query the size, then fill a buffer). The data
        /// goes to a temporary file that is then moved over the real one. Call this while
        /// _pipelineCache is still alive: after DestroyPipelineCache the handle is 0 and this
        /// returns at once.
        /// </summary>
        private unsafe void SavePipelineCache()
        {
            // A missing cache handle or missing path returns silently, with no log.
            if (_pipelineCache.Handle == 0 || string.IsNullOrEmpty(_pipelineCacheFilePath))
                return;
            // This first check skips the lock when the device is already lost. The flag is checked
            // again inside the lock, because a discard can run while this thread waits for the
            // lock.
            if (_pipelineCacheDiscarded || _deviceLost)
            {
                Logger.Info("PipelineCache: не сохраняется — устройство в этом сеансе потеряно");
                return;
            }

            // Один поток за раз: параллельные сохранения портят файл кэша.
            lock (_pipelineCacheSaveLock)
            {
                try
                {
                    // A discard that got the lock first has already invalidated the file; writing
                    // now would put the blob back.
                    if (_pipelineCacheDiscarded)
                        return;

                    // A null data pointer asks only for the size, which is written into dataSize.
                    nuint dataSize = 0;
                    var res = _vk.GetPipelineCacheData(_device, _pipelineCache, ref dataSize, null);
                    // A failed query or an empty cache is logged at Info and is not treated as an
                    // error.
                    if (res != Result.Success || (nint)dataSize == 0)
                    {
                        Logger.Info("PipelineCache: nothing to save (size={Size}, result={Res})", dataSize, res);
                        return;
                    }

                    // Верхняя граница размера blob.
                    if (!PipelineCacheSizeRule.ShouldSave((long)dataSize))
                    {
                        // The cap in the message is the literal 268435456 bytes (256 MiB);
                        // PipelineCacheSizeRule.ShouldSave makes the actual decision.
                        Logger.Warn("PipelineCache: blob too large ({Size}b > {Cap}b), not saved", (long)dataSize, 268435456L);
                        return;
                    }

                    // The buffer is sized from the first query. If the cache grows before the
                    // second call, Vulkan writes only what fits and returns Incomplete, which is
                    // not Success, so the save is dropped below.
                    var bytes = new byte[(int)dataSize];
                    // fixed pins the managed array so the native call can write into it directly.
                    fixed (byte* b = bytes)
                    {
                        var res2 = _vk.GetPipelineCacheData(_device, _pipelineCache, ref dataSize, b);
                        if (res2 != Result.Success)
                        {
                            Logger.Warn("PipelineCache: GetPipelineCacheData failed ({Res})", res2);
                            return;
                        }
                    }

                    // Creates the parent directory when it is missing; it does nothing when the
                    // directory already exists.
                    Directory.CreateDirectory(Path.GetDirectoryName(_pipelineCacheFilePath)!);
                    // The temporary file sits in the same directory as the target, so the final
                    // step is a rename within that directory.
                    var tempPath = _pipelineCacheFilePath + ".tmp";
                    File.WriteAllBytes(tempPath, bytes);
                    // The key file's path is derived from the blob path. The key file is deleted
                    // before the swap and rewritten after it, so if the process stops in between,
                    // the blob is left without a key file.
                    var key = PipelineCacheConfigKey.KeyPathFor(_pipelineCacheFilePath);
                    // Ключ удаляется до замены blob и пишется после неё.
                    if (File.Exists(key))
                        File.Delete(key);
                    // File.Replace needs an existing destination, so the first save uses File.Move
                    // instead. The null backup argument means no backup copy is kept.
                    if (File.Exists(_pipelineCacheFilePath))
                        File.Replace(tempPath, _pipelineCacheFilePath, null);
                    else
                        File.Move(tempPath, _pipelineCacheFilePath);
                    // A null config key is written as an empty file, so the key file exists after
                    // every successful save.
                    File.WriteAllText(key, _pipelineCacheConfigKey ?? "");

                    Logger.Info("PipelineCache: saved {Size} bytes to {Path}", bytes.Length, _pipelineCacheFilePath);
                }
                catch (Exception ex)
                {
                    // Any exception from the queries or the file steps is logged at Warn and
                    // swallowed, so a failed save never stops the caller.
                    Logger.Warn(ex, "PipelineCache: save failed (path={Path})", _pipelineCacheFilePath);
                }
            }
        }

        /// <summary>
        /// Resetting the handle to default makes a second call a no-op and makes any later
        /// SavePipelineCache return without touching the file.
        /// </summary>
        private unsafe void DestroyPipelineCache()
        {
            if (_pipelineCache.Handle == 0)
                return;
            _vk.DestroyPipelineCache(_device, _pipelineCache, null);
            _pipelineCache = default;
        }

        /// <summary>
        /// Стоит ли заводить библиотеки конвейеров (VK_EXT_graphics_pipeline_library): на не-интегрированных
        /// GPU — да, на интегрированных — только если это принудительно включено переменной окружения.
        /// </summary>
        public static bool ShouldEnableGraphicsPipelineLibrary(bool isIntegratedGpu, bool forcedByEnv)
            => !isIntegratedGpu | forcedByEnv;

        /// <summary>
        /// Returns the stored _graphicsPipelineLibrarySupported field; this property does not probe
        /// the device.
        /// </summary>
        internal bool GraphicsPipelineLibrarySupported => _graphicsPipelineLibrarySupported;

        // Поддерживает ли драйвер быструю линковку библиотек конвейеров.
        internal bool GraphicsPipelineLibraryFastLinking { get; private set; }

        /// <summary>
        /// Проверяет VK_EXT_graphics_pipeline_library: фичу <c>GraphicsPipelineLibrary</c> и свойство
        /// <c>GraphicsPipelineLibraryFastLinking</c>. <paramref name="hasGpl"/> — расширение
        /// VK_EXT_graphics_pipeline_library объявлено, <paramref name="hasPipelineLibrary"/> — объявлено
        /// VK_KHR_pipeline_library. Библиотеки включаются только при наличии и фичи, и быстрой линковки.
        /// </summary>
        private unsafe bool ProbeGraphicsPipelineLibrary(bool hasGpl, bool hasPipelineLibrary)
        {
            // The checks go from cheapest to costliest: the disable variable wins over everything,
            // then both extensions must be present, then the GPU-type rule, and only then are the
            // device features and properties queried.
            if (GraphicsPipelineLibraryDisabledByEnv)
            {
                Logger.Info("Vulkan: библиотеки конвейеров выключены переменной LS_DISABLE_GPL=1");
                return false;
            }

            if (!hasGpl || !hasPipelineLibrary)
            {
                Logger.Info("Vulkan: {Ext} не объявлено — конвейеры собираются целиком", GraphicsPipelineLibraryExtensionName);
                return false;
            }

            // For a discrete GPU, !false gives true, so libraries are allowed whatever the force
            // flag says. For an integrated GPU with LS_FORCE_GPL set, false | true gives true. For
            // an integrated GPU without it, the result is false and this branch returns.
            if (!ShouldEnableGraphicsPipelineLibrary(_deviceProperties.DeviceType == PhysicalDeviceType.IntegratedGpu,
                                                     GraphicsPipelineLibraryForcedByEnv))
            {
                Logger.Info("Vulkan: встроенный GPU — библиотеки конвейеров ({Ext}) не включаем, конвейеры собираются целиком (LS_FORCE_GPL=1 — включить)",
                            GraphicsPipelineLibraryExtensionName);
                return false;
            }

            // The extension struct is linked into PhysicalDeviceFeatures2 through PNext, so one
            // vkGetPhysicalDeviceFeatures2 call fills both. The properties at the next step are
            // chained the same way. The pointers refer to stack locals that stay valid for the
            // call.
            var gplFeatures = new PhysicalDeviceGraphicsPipelineLibraryFeaturesEXT
            {
                SType = StructureType.PhysicalDeviceGraphicsPipelineLibraryFeaturesExt
            };
            var features2 = new PhysicalDeviceFeatures2
            {
                SType = StructureType.PhysicalDeviceFeatures2,
                PNext = &gplFeatures
            };
            _vk.GetPhysicalDeviceFeatures2(_physicalDevice, &features2);

            var gplProperties = new PhysicalDeviceGraphicsPipelineLibraryPropertiesEXT
            {
                SType = StructureType.PhysicalDeviceGraphicsPipelineLibraryPropertiesExt
            };
            var properties2 = new PhysicalDeviceProperties2
            {
                SType = StructureType.PhysicalDeviceProperties2,
                PNext = &gplProperties
            };
            _vk.GetPhysicalDeviceProperties2(_physicalDevice, &properties2);

            bool hasFeature = gplFeatures.GraphicsPipelineLibrary == Vk.True;
            bool fastLinking = gplProperties.GraphicsPipelineLibraryFastLinking == Vk.True;
            // The fast-linking property is stored even when the feature is missing. It is only
            // refreshed when the earlier checks pass; otherwise it keeps its previous value.
            GraphicsPipelineLibraryFastLinking = fastLinking;
            Logger.Info("Vulkan: {Ext} — фича {Feature}, быстрая сшивка {Fast}",
                        GraphicsPipelineLibraryExtensionName, hasFeature, fastLinking);
            // Both conditions are needed: a device with the feature but without fast linking gets
            // false, and pipelines are then built whole.
            return hasFeature & fastLinking;
        }

        // --- Статистика конвейеров ---

        /// <summary>
        /// VK_KHR_pipeline_executable_properties включено: можно читать статистику собранных конвейеров.
        /// </summary>
        internal bool PipelineStatisticsEnabled => _pipelineStatisticsEnabled;

        /// <summary>
        /// Статистика собранного конвейера по исполняемым компонентам: ключ — "стадии:имя#индекс",
        /// внутри — имя статистики → числовое значение. Пусто, если расширение не включено.
        /// </summary>
        internal unsafe Dictionary<string, Dictionary<string, double>> ReadPipelineStatistics(Pipeline pipeline)
        {
            // The result is never null. It stays empty when statistics are disabled, the pipeline
            // handle is 0, the extension's entry points can't be loaded, or the driver reports no
            // executables.
            var result = new Dictionary<string, Dictionary<string, double>>();
            if (!_pipelineStatisticsEnabled || pipeline.Handle == 0)
                return result;

            // The extension's entry points are looked up again on every call; nothing here caches
            // them.
            if (!_vk.TryGetDeviceExtension(_instance, _device, out KhrPipelineExecutableProperties ext))
                return result;

            var info = new PipelineInfoKHR
            {
                SType = StructureType.PipelineInfoKhr,
                Pipeline = pipeline
            };
            uint count = 0;
            // The first call passes a null array, so only the number of executables is written to
            // count.
            ext.GetPipelineExecutableProperties(_device, &info, &count, null);
            if (count == 0)
                return result;

            // Vulkan requires sType to be set on every output struct before the fill call, so each
            // array element is given it first.
            var props = new PipelineExecutablePropertiesKHR[count];
            for (int i = 0; i < props.Length; i++)
                props[i].SType = StructureType.PipelineExecutablePropertiesKhr;
            fixed (PipelineExecutablePropertiesKHR* p = props)
                ext.GetPipelineExecutableProperties(_device, &info, &count, p);

            // The loop runs to count as written by the second call, which can be lower than the
            // array length.
            for (uint e = 0; e < count; e++)
            {
                string name;
                // Name is a fixed-size byte buffer; PtrToStringAnsi reads it up to the first zero
                // byte. If it returns null, a fallback name with the index is used.
                fixed (byte* n = props[e].Name)
                    name = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)n) ?? $"exec{e}";
                // The executable index makes keys unique: two executables with the same stages and
                // name still differ, for example by ending in "#0" and "#1".
                name = $"{props[e].Stages}:{name}#{e}";

                var execInfo = new PipelineExecutableInfoKHR
                {
                    SType = StructureType.PipelineExecutableInfoKhr,
                    Pipeline = pipeline,
                    ExecutableIndex = e
                };
                uint statCount = 0;
                // Each executable gets its own two-call statistics query: first the count, then
                // the fill into an array whose sTypes are set beforehand.
                ext.GetPipelineExecutableStatistic(_device, &execInfo, &statCount, null);
                var stats = new PipelineExecutableStatisticKHR[statCount];
                for (int i = 0; i < stats.Length; i++)
                    stats[i].SType = StructureType.PipelineExecutableStatisticKhr;

                var values = new Dictionary<string, double>();
                // An executable with no statistics still gets an entry, holding an empty inner
                // dictionary.
                if (statCount > 0)
                {
                    fixed (PipelineExecutableStatisticKHR* s = stats)
                        ext.GetPipelineExecutableStatistic(_device, &execInfo, &statCount, s);

                    for (int i = 0; i < statCount; i++)
                    {
                        string sname;
                        fixed (byte* n = stats[i].Name)
                            sname = System.Runtime.InteropServices.Marshal.PtrToStringAnsi((nint)n) ?? $"stat{i}";
                        // Every format is widened to double. Bool32 becomes its numeric value, and
                        // Int64 and UInt64 values above 2^53 lose precision. An unrecognised
                        // format gives NaN, so the entry remains but is marked as unusable.
                        double value = stats[i].Format switch
                        {
                            PipelineExecutableStatisticFormatKHR.Bool32Khr => (uint)stats[i].Value.B32,
                            PipelineExecutableStatisticFormatKHR.Int64Khr => stats[i].Value.I64,
                            PipelineExecutableStatisticFormatKHR.Uint64Khr => stats[i].Value.U64,
                            PipelineExecutableStatisticFormatKHR.Float64Khr => stats[i].Value.F64,
                            _ => double.NaN
                        };
                        // If two statistics share a name, the later one overwrites the earlier in
                        // the inner dictionary.
                        values[sname] = value;
                    }
                }
                result[name] = values;
            }
            return result;
        }

        // --- Ray query (VK_KHR_acceleration_structure) ---

        /// <summary>
        /// Ray query поддерживается и точки входа VK_KHR_acceleration_structure получены.
        /// </summary>
        public bool RayQuerySupported => _rayQuerySupported && _khrAccelerationStructure != null;

        /// <summary>
        /// Ray query запрещён предохранителем (<see cref="RayQueryCrashGuard"/>).
        /// </summary>
        public bool RayQueryBlockedByCrashGuard => _rayQueryBlockedByGuard;

        /// <summary>
        /// Снимает запрет ray query, выставленный предохранителем, в обоих каталогах предохранителя.
        /// Трассировка будет проверена при следующем запуске.
        /// </summary>
        public void ResetRayQueryCrashGuard()
        {
            // Both the current and the legacy guard directories are cleared, so a block recorded
            // in either one no longer applies.
            RayQueryCrashGuard.Reset(RayQueryCrashGuard.DefaultDirectory);
            RayQueryCrashGuard.Reset(RayQueryCrashGuard.LegacyDirectory);
            Logger.Info("Vulkan: запрет ray query снят вручную — трассировка будет проверена при следующем запуске");
        }

        /// <summary>
        /// Ключ предохранителя ray query: производитель, модель и версия драйвера устройства.
        /// </summary>
        internal string RayQueryGuardKey => RayQueryCrashGuard.KeyOf(
            _deviceProperties.VendorID, _deviceProperties.DeviceID, _deviceProperties.DriverVersion);

        /// <summary>
        /// Тип устройства — интегрированный GPU.
        /// </summary>
        public bool IsIntegratedGpu => _deviceProperties.DeviceType == PhysicalDeviceType.IntegratedGpu;

        /// <summary>
        /// Точки входа VK_KHR_acceleration_structure.
        /// </summary>
        internal KhrAccelerationStructure KhrAccelerationStructure => _khrAccelerationStructure;

        /// <summary>
        /// Выравнивание смещения временного буфера построения структур ускорения
        /// (<c>minAccelerationStructureScratchOffsetAlignment</c>).
        /// </summary>
        internal ulong AccelerationStructureScratchAlignment => _asScratchOffsetAlignment;

        /// <summary>
        /// Сцена структур ускорения контекста, создаётся при первом обращении. <c>null</c>, когда ray query
        /// не поддерживается.
        /// </summary>
        internal VkSceneRayTracing SceneRayTracing =>
            RayQuerySupported ? _sceneRayTracing ??= new VkSceneRayTracing(this) : null;

        /// <summary>
        /// Получает точки входа VK_KHR_acceleration_structure и читает свойства структур ускорения.
        /// Без точек входа ray query выключается.
        /// </summary>
        private unsafe void InitRayTracing()
        {
            // On failure the field is cleared to null and the support flag to false.
            // RayQuerySupported then returns false and SceneRayTracing returns null.
            if (!_vk.TryGetDeviceExtension(_instance, _device, out _khrAccelerationStructure))
            {
                Logger.Warn("Vulkan: VK_KHR_acceleration_structure включено, а точки входа не отдало — ray query выключен");
                _khrAccelerationStructure = null;
                _rayQuerySupported = false;
                return;
            }

            // The acceleration-structure properties are chained through PNext so one
            // vkGetPhysicalDeviceProperties2 call fills them.
            var rtProperties = new PhysicalDeviceAccelerationStructurePropertiesKHR
            {
                SType = StructureType.PhysicalDeviceAccelerationStructurePropertiesKhr
            };
            var properties2 = new PhysicalDeviceProperties2
            {
                SType = StructureType.PhysicalDeviceProperties2,
                PNext = &rtProperties
            };
            // Only the scratch alignment is kept from this query; the maximum instance and
            // primitive counts are just logged.
            _vk.GetPhysicalDeviceProperties2(_physicalDevice, &properties2);

            // Нулевое значение не принимаем — остаётся прежнее выравнивание.
            if (rtProperties.MinAccelerationStructureScratchOffsetAlignment > 0)
                _asScratchOffsetAlignment = rtProperties.MinAccelerationStructureScratchOffsetAlignment;

            Logger.Info("Vulkan: ray query готов — maxInstances={Inst}, maxPrimitives={Prim}, scratchAlign={Align}",
                        rtProperties.MaxInstanceCount, rtProperties.MaxPrimitiveCount, _asScratchOffsetAlignment);
        }

        /// <summary>
        /// Адрес буфера на устройстве (<c>vkGetBufferDeviceAddress</c>).
        /// </summary>
        internal unsafe ulong GetBufferDeviceAddress(Buffer buffer)
        {
            var info = new BufferDeviceAddressInfo
            {
                SType = StructureType.BufferDeviceAddressInfo,
                Buffer = buffer
            };
            // Vulkan requires the buffer to have been created with device-address usage for this
            // address to be valid.
            return _vk.GetBufferDeviceAddress(_device, &info);
        }

        /// <summary>
        /// Освобождает сцену структур ускорения и точки входа расширения.
        /// </summary>
        private void DisposeSceneRayTracing()
        {
            // The scene is disposed before the extension entry points are released. Once both
            // fields are null, a repeat call does nothing, and SceneRayTracing returns null
            // because RayQuerySupported is now false.
            _sceneRayTracing?.Dispose();
            _sceneRayTracing = null;

            _khrAccelerationStructure?.Dispose();
            _khrAccelerationStructure = null;
        }

        // --- Проходы отрисовки: рецепты, серийные номера, число сэмплов ---

        /// <summary>
        /// Запоминает для прохода отрисовки новый серийный номер и рецепт его создания.
        /// </summary>
        internal unsafe void RegisterRenderPassRecipe(RenderPass renderPass, RenderPassCreateInfo* info)
        {
            // A null handle is ignored, so it never gets a serial or a recipe.
            if (renderPass.Handle == 0)
                return;

            // Each registration takes a new, larger value from the shared counter, even for a
            // handle seen before. If the driver reuses a destroyed pass's handle value,
            // RenderPassKey therefore returns a different pair.
            _renderPassSerials[renderPass.Handle] = Interlocked.Increment(ref _renderPassSerialSource);
            // When Capture returns null, any recipe left under the same handle is removed, so
            // RenderPassRecipe returns null instead of an old pass's recipe.
            var recipe = VkRenderPassRecipe.Capture(info);
            if (recipe != null)
            {
                _renderPassRecipes[renderPass.Handle] = recipe;
                return;
            }
            _renderPassRecipes.TryRemove(renderPass.Handle, out _);
        }

        internal VkRenderPassRecipe RenderPassRecipe(RenderPass renderPass)
        {
            // Returns null for a null handle and for a handle with no recipe, including one whose
            // capture returned null.
            if (renderPass.Handle == 0 || !_renderPassRecipes.TryGetValue(renderPass.Handle, out var recipe))
                return null;
            return recipe;
        }

        internal void UnregisterRenderPassRecipe(RenderPass renderPass)
        {
            if (renderPass.Handle == 0)
                return;
            _renderPassRecipes.TryRemove(renderPass.Handle, out _);
            // Only the recipe and the serial are removed; the sample count has its own
            // UnregisterRenderPassSamples.
            _renderPassSerials.TryRemove(renderPass.Handle, out _);
        }

        /// <summary>
        /// Ключ прохода отрисовки: хендл и серийный номер (0, если проход не зарегистрирован).
        /// </summary>
        internal (ulong, long) RenderPassKey(RenderPass renderPass)
        {
            // A handle that was never registered, for example 0x10, gives (0x10, 0). A null handle
            // gives (0, 0).
            return (renderPass.Handle,
                    renderPass.Handle != 0 && _renderPassSerials.TryGetValue(renderPass.Handle, out var serial) ? serial : 0L);
        }

        public SampleCountFlags RenderPassSamples(RenderPass renderPass)
        {
            // A missing entry means single sampling, which is why the next method never stores
            // Count1Bit.
            if (renderPass.Handle == 0 || !_renderPassSamples.TryGetValue(renderPass.Handle, out var samples))
                return SampleCountFlags.Count1Bit;
            return samples;
        }

        internal void RegisterRenderPassSamples(RenderPass renderPass, SampleCountFlags samples)
        {
            if (renderPass.Handle == 0)
                return;
            // Registering Count1Bit removes any earlier multisample entry, so the lookup falls
            // back to the default.
            if (samples == SampleCountFlags.Count1Bit)
            {
                _renderPassSamples.TryRemove(renderPass.Handle, out _);
                return;
            }
            _renderPassSamples[renderPass.Handle] = samples;
        }

        internal void UnregisterRenderPassSamples(RenderPass renderPass)
        {
            if (renderPass.Handle != 0)
                _renderPassSamples.TryRemove(renderPass.Handle, out _);
        }

        /// <summary>
        /// Отражения сцены, создаются при первом обращении.
        /// </summary>
        internal VkSceneReflection SceneReflection => _sceneReflection ??= new VkSceneReflection(this);

        private void DisposeSceneReflection()
        {
            // Disposes the reflection object and clears the field; a later SceneReflection access
            // creates a new one.
            _sceneReflection?.Dispose();
            _sceneReflection = null;
        }

        // --- Пул временных буферов (staging): буферы переиспользуются вместо создания на каждый запрос.
        // Блокировка общая для всех пулов.

        /// <summary>
        /// Выдаёт временный буфер не меньше <paramref name="size"/> байт: наименьший подходящий из пула
        /// или новый. Вернуть через <see cref="ReleaseStagingBuffer"/>.
        /// </summary>
        public (Silk.NET.Vulkan.Buffer buffer, DeviceMemory memory, nint ptr) RentStagingBuffer(ulong size)
        {
            // _poolLock is shared by the staging and draw pools, so renting, releasing, recycling
            // and disposing in either pool happen one at a time.
            lock (_poolLock)
                return RentStagingBufferLocked(size);
        }

        private unsafe (Buffer buffer, DeviceMemory memory, nint ptr) RentStagingBufferLocked(ulong size)
        {
            // Best fit: the scan keeps the smallest buffer at least as large as the request and
            // stops early on an exact match; bestDeviation holds that smallest size. With sizes
            // 4096, 1024 and 2048 and a request of 1500, it picks 4096, skips 1024, then takes
            // 2048.
            int best = -1;
            ulong bestDeviation = ulong.MaxValue;
            for (int i = 0; i < _stagingAvailable.Count; i++)
            {
                var s = _stagingAvailable[i].Size;
                if (s >= size && s < bestDeviation)
                {
                    best = i;
                    bestDeviation = s;
                    if (s == size) break;
                }
            }

            if (best >= 0)
            {
                var entry = _stagingAvailable[best];
                // The last element is moved into the gap so removal costs O(1); the order of the
                // available list isn't kept.
                _stagingAvailable[best] = _stagingAvailable[^1];
                _stagingAvailable.RemoveAt(_stagingAvailable.Count - 1);
                // A rented buffer stays in the in-flight list until it is released or the whole
                // list is recycled.
                _stagingInFlight.Add(entry);
                return (entry.Buffer, entry.Memory, entry.MappedPtr);
            }

            // Подходящего буфера нет — создаём новый. Стек пишется только на уровне Debug.
            if (Logger.IsDebugEnabled)
                Logger.Debug("StagingPool MISS: creating new buffer size={Size}b (avail={Avail} inFlight={InFlight}). Stack:\n{Stack}",
                             size, _stagingAvailable.Count, _stagingInFlight.Count, Environment.StackTrace);
            else
                Logger.Info("StagingPool MISS: creating new buffer size={Size}b (avail={Avail} inFlight={InFlight})",
                             size, _stagingAvailable.Count, _stagingInFlight.Count);
            // A new buffer is sized exactly to the request. Host-coherent memory means writes
            // through the mapped pointer need no explicit flush.
            var (buf, mem) = CreateBuffer(size,
                BufferUsageFlags.TransferSrcBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* mapped;
            // The memory stays mapped for as long as the buffer lives in the pool; it is unmapped
            // only by trimming or disposal.
            _vk.MapMemory(_device, mem, 0, size, 0, &mapped);
            var newEntry = new PooledStagingBuffer
            {
                Buffer = buf,
                Memory = mem,
                Size = size,
                MappedPtr = (nint)mapped
            };
            _stagingInFlight.Add(newEntry);
            return (buf, mem, (nint)mapped);
        }

        /// <summary>
        /// Возвращает в пул все выданные временные буферы после завершения очереди кадра и сносит крупные
        /// буферы, долго простаивающие в пуле.
        /// </summary>
        internal void RecycleStagingBuffers()
        {
            lock (_poolLock)
            {
                // The counter is advanced before the buffers are returned, so each one gets
                // ReturnedAt equal to the new count. Its idle age is the number of later recycles.
                _stagingRecycleCount++;
                for (int i = 0; i < _stagingInFlight.Count; i++)
                    ReturnStaging(_stagingInFlight[i]);
                _stagingInFlight.Clear();
                // Trimming runs after the return, so it sees every buffer this call just put back.
                TrimIdleLargeStaging();
            }
        }

        /// <summary>
        /// Сносить ли буфер: он крупнее порога и простоял в пуле достаточно циклов возврата.
        /// </summary>
        public static bool ShouldTrimStaging(ulong size, long idleRecycles) =>
            size > LargeStagingBytes && idleRecycles >= LargeStagingIdleRecycles;

        /// <summary>
        /// ReturnedAt marks when the buffer became available; TrimIdleLargeStaging measures idle
        /// time from it.
        /// </summary>
        private void ReturnStaging(PooledStagingBuffer entry)
        {
            entry.ReturnedAt = _stagingRecycleCount;
            _stagingAvailable.Add(entry);
        }

        /// <summary>
        /// Сносит крупные простаивающие буферы пула. Вызывается под блокировкой пула.
        /// </summary>
        private unsafe void TrimIdleLargeStaging()
        {
            // Iterating backwards with swap-removal moves only already-checked elements into index
            // i, so no entry is skipped.
            for (int i = _stagingAvailable.Count - 1; i >= 0; i--)
            {
                var entry = _stagingAvailable[i];
                if (!ShouldTrimStaging(entry.Size, _stagingRecycleCount - entry.ReturnedAt))
                    continue;

                _stagingAvailable[i] = _stagingAvailable[^1];
                _stagingAvailable.RemoveAt(_stagingAvailable.Count - 1);
                // Each resource is freed only if its handle or pointer is set, in the order unmap,
                // destroy buffer, free memory.
                if (entry.MappedPtr != System.IntPtr.Zero)
                    _vk.UnmapMemory(_device, entry.Memory);
                if (entry.Buffer.Handle != 0)
                    _vk.DestroyBuffer(_device, entry.Buffer, null);
                if (entry.Memory.Handle != 0)
                    _vk.FreeMemory(_device, entry.Memory, null);
            }
        }

        /// <summary>
        /// Возвращает временный буфер. На потоке активного кадра ничего не делает — буфер вернётся на
        /// границе кадра; внутри пакета откладывается до <see cref="RecycleBatchStaging"/>.
        /// </summary>
        public void ReleaseStagingBuffer(Silk.NET.Vulkan.Buffer buffer)
        {
            lock (_poolLock)
                ReleaseStagingBufferLocked(buffer);
        }

        private void ReleaseStagingBufferLocked(Silk.NET.Vulkan.Buffer buffer)
        {
            // On the frame thread during an active frame the call does nothing. The buffer stays
            // in the in-flight list and returns at the next RecycleStagingBuffers.
            if (_frameCmdActive && Environment.CurrentManagedThreadId == _frameThreadId)
                return;

            // Буфер ищется по хендлу.
            if (_tsBatchDepth > 0)
            {
                // Inside a batch the buffer goes to a separate deferred list and not to the
                // available list, so it can't be rented again before RecycleBatchStaging.
                for (int i = _stagingInFlight.Count - 1; i >= 0; i--)
                {
                    if (_stagingInFlight[i].Buffer.Handle == buffer.Handle)
                    {
                        var entry = _stagingInFlight[i];
                        _stagingInFlight[i] = _stagingInFlight[^1];
                        _stagingInFlight.RemoveAt(_stagingInFlight.Count - 1);
                        (_tsBatchReleasedStaging ??= new List<PooledStagingBuffer>()).Add(entry);
                        return;
                    }
                }
                // A handle not found in the in-flight list is ignored without logging, both inside
                // and outside a batch.
                return;
            }

            // Outside a batch the buffer goes straight back to the available list and is stamped
            // with the current recycle count.
            for (int i = _stagingInFlight.Count - 1; i >= 0; i--)
            {
                if (_stagingInFlight[i].Buffer.Handle == buffer.Handle)
                {
                    var entry = _stagingInFlight[i];
                    _stagingInFlight[i] = _stagingInFlight[^1];
                    _stagingInFlight.RemoveAt(_stagingInFlight.Count - 1);
                    ReturnStaging(entry);
                    return;
                }
            }
        }

        /// <summary>
        /// Возвращает в пул временные буферы, отложенные внутри пакета.
        /// </summary>
        internal void RecycleBatchStaging()
        {
            // The list is read without the lock; only the return into the pool is locked. The same
            // list object is cleared and reused.
            var list = _tsBatchReleasedStaging;
            if (list is null || list.Count == 0) return;
            lock (_poolLock)
            {
                for (int i = 0; i < list.Count; i++)
                    ReturnStaging(list[i]);
            }
            list.Clear();
        }

        /// <summary>
        /// Освобождает все буферы пула временных буферов.
        /// </summary>
        internal void DisposeStagingPool()
        {
            // Disposal frees both lists, including in-flight buffers that have not been released.
            lock (_poolLock)
                DisposeStagingPoolLocked();
        }

        private unsafe void DisposeStagingPoolLocked()
        {
            foreach (var entry in _stagingAvailable)
            {
                if (entry.MappedPtr != nint.Zero)
                    _vk.UnmapMemory(_device, entry.Memory);
                if (entry.Buffer.Handle != 0) _vk.DestroyBuffer(_device, entry.Buffer, null);
                if (entry.Memory.Handle != 0) _vk.FreeMemory(_device, entry.Memory, null);
            }
            _stagingAvailable.Clear();

            foreach (var entry in _stagingInFlight)
            {
                if (entry.MappedPtr != nint.Zero)
                    _vk.UnmapMemory(_device, entry.Memory);
                if (entry.Buffer.Handle != 0) _vk.DestroyBuffer(_device, entry.Buffer, null);
                if (entry.Memory.Handle != 0) _vk.FreeMemory(_device, entry.Memory, null);
            }
            _stagingInFlight.Clear();
        }

        // --- Пул буферов отрисовки (vertex + index, HostVisible) ---

        /// <summary>
        /// Выдаёт буфер вершин/индексов не меньше <paramref name="size"/> байт: наименьший подходящий из
        /// пула или новый. Тот же приём, что и в <see cref="RentStagingBuffer"/>.
        /// </summary>
        public (Silk.NET.Vulkan.Buffer buffer, DeviceMemory memory, nint ptr) RentDrawBuffer(ulong size)
        {
            lock (_poolLock)
                return RentDrawBufferLocked(size);
        }

        private unsafe (Buffer buffer, DeviceMemory memory, nint ptr) RentDrawBufferLocked(ulong size)
        {
            // Same best-fit scan as the staging pool: the smallest buffer of at least the
            // requested size, stopping on an exact match.
            int best = -1;
            ulong bestDeviation = ulong.MaxValue;
            for (int i = 0; i < _drawAvailable.Count; i++)
            {
                var s = _drawAvailable[i].Size;
                if (s >= size && s < bestDeviation)
                {
                    best = i;
                    bestDeviation = s;
                    if (s == size) break;
                }
            }

            if (best >= 0)
            {
                var entry = _drawAvailable[best];
                _drawAvailable[best] = _drawAvailable[^1];
                _drawAvailable.RemoveAt(_drawAvailable.Count - 1);
                _drawInFlight.Add(entry);
                return (entry.Buffer, entry.Memory, entry.MappedPtr);
            }

            // Подходящего буфера нет — создаём новый; стек пишется всегда.
            Logger.Warn("DrawPool MISS: creating new buffer size={Size}b (avail={Avail} inFlight={InFlight}). Stack:\n{Stack}",
                         size, _drawAvailable.Count, _drawInFlight.Count, Environment.StackTrace);
            // A new draw buffer is usable as both a vertex and an index buffer and stays mapped in
            // host-coherent memory.
            var (buf, mem) = CreateBuffer(size,
                BufferUsageFlags.VertexBufferBit | BufferUsageFlags.IndexBufferBit,
                MemoryPropertyFlags.HostVisibleBit | MemoryPropertyFlags.HostCoherentBit);
            void* mapped;
            _vk.MapMemory(_device, mem, 0, size, 0, &mapped);
            // The staging entry type is reused; ReturnedAt isn't set anywhere for draw buffers.
            var newEntry = new PooledStagingBuffer
            {
                Buffer = buf,
                Memory = mem,
                Size = size,
                MappedPtr = (nint)mapped
            };
            _drawInFlight.Add(newEntry);
            return (buf, mem, (nint)mapped);
        }

        /// <summary>
        /// Возвращает в пул все выданные буферы отрисовки.
        /// </summary>
        internal void RecycleDrawBuffers()
        {
            lock (_poolLock)
            {
                // Draw buffers come back in bulk with no idle stamp and no trimming, so they are
                // freed only by DisposeDrawPool.
                if (_drawInFlight.Count == 0) return;
                _drawAvailable.AddRange(_drawInFlight);
                _drawInFlight.Clear();
            }
        }

        /// <summary>
        /// Возвращает буферы отрисовки в пул вне активного кадра; при активном кадре ничего не делает.
        /// </summary>
        public void RecycleDrawBuffersHeadless()
        {
            // Only _frameCmdActive is checked here, not the thread; an active frame on any thread
            // blocks the recycle.
            if (_frameCmdActive) return;
            RecycleDrawBuffers();
        }

        /// <summary>Освобождает все буферы пула буферов отрисовки.</summary>
        internal void DisposeDrawPool()
        {
            lock (_poolLock)
                DisposeDrawPoolLocked();
        }

        private unsafe void DisposeDrawPoolLocked()
        {
            // Same teardown order as the staging pool: unmap, destroy the buffer, free the memory,
            // for both available and in-flight entries.
            foreach (var entry in _drawAvailable)
            {
                if (entry.MappedPtr != nint.Zero)
                    _vk.UnmapMemory(_device, entry.Memory);
                if (entry.Buffer.Handle != 0) _vk.DestroyBuffer(_device, entry.Buffer, null);
                if (entry.Memory.Handle != 0) _vk.FreeMemory(_device, entry.Memory, null);
            }
            _drawAvailable.Clear();

            foreach (var entry in _drawInFlight)
            {
                if (entry.MappedPtr != nint.Zero)
                    _vk.UnmapMemory(_device, entry.Memory);
                if (entry.Buffer.Handle != 0) _vk.DestroyBuffer(_device, entry.Buffer, null);
                if (entry.Memory.Handle != 0) _vk.FreeMemory(_device, entry.Memory, null);
            }
            _drawInFlight.Clear();
        }

        // --- RenderSurfaces registry (all contexts register here) ---

        /// <summary>
        /// Регистрирует именованную поверхность отрисовки: хендл и размеры. Пустой ключ или нулевой хендл
        /// игнорируются.
        /// </summary>
        public void RegisterRenderSurface(string key, nint handle, int width, int height)
        {
            // An empty or whitespace key, or a zero handle, is ignored. Registering an existing
            // key overwrites its handle and size; width and height aren't checked.
            if (string.IsNullOrWhiteSpace(key) || handle == nint.Zero) return;
            lock (_renderSurfaceLock)
            {
                _renderSurfaces[key] = (handle, width, height);
            }
        }

        /// <summary>
        /// Удаляет именованную поверхность отрисовки.
        /// </summary>
        public void UnregisterRenderSurface(string key)
        {
            // Removing a key that isn't registered does nothing.
            if (string.IsNullOrWhiteSpace(key)) return;
            lock (_renderSurfaceLock)
            {
                _renderSurfaces.Remove(key);
            }
        }

        /// <summary>
        /// Ищет поверхность, зарегистрированную через <see cref="RegisterRenderSurface"/>.
        /// Возвращает true и заполняет handle/width/height, если ключ найден.
        /// </summary>
        public bool TryGetRenderSurface(string key, out nint handle, out int width, out int height)
        {
            // The lookup and the copying of all three values happen under the same lock, so a
            // concurrent register can't mix values from two entries.
            lock (_renderSurfaceLock)
            {
                if (_renderSurfaces.TryGetValue(key, out var val))
                {
                    handle = val.Handle;
                    width = val.Width;
                    height = val.Height;
                    return true;
                }
            }
            // On a miss the out values are zero, and the method returns false.
            handle = nint.Zero;
            width = 0;
            height = 0;
            return false;
        }

        /// <summary>
        /// Устройство поддерживает запросы временных меток.
        /// </summary>
        public bool TimestampsSupported => _timestampsSupported;
    }
}
