/*
 * Chooses Vulkan pipelines and drawing routes for the render state manager, and collects object
 * motion vectors for FSR frame by frame. Shared line, text and quad pipelines are swapped for
 * per-target sets cached by color format, sample count and depth, and SwapOutHdrPipelines restores
 * the saved ones. FXAA, offscreen text, quad, mapping-channel and fixture-quad pipelines are built
 * on first request; a failed build is remembered and not retried. DrawArrays and DrawQuadPosUv
 * pick a path from the active shader's name, its cached uniforms and the current framebuffer or
 * draw texture. Object motion is armed for one frame by ArmSceneObjectMotion, recorded by
 * NoteObjectMotion and NoteObjectMotionInstanced while ObjectMotionCollecting holds, and drained
 * by TakeSceneObjectMotion. Fixture-light baking runs in chunks, and each chunk sets the context's
 * falloff reference only while it runs.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using ValdeZa.Vulkan.VkBackend.Fsr3;
using OpenTK.Mathematics;
using Silk.NET.Vulkan;
using Vk = Silk.NET.Vulkan.Vk;
using Buffer = Silk.NET.Vulkan.Buffer;
using Device = Silk.NET.Vulkan.Device;
using Framebuffer = Silk.NET.Vulkan.Framebuffer;
using Image = Silk.NET.Vulkan.Image;
using PrimitiveTopology = TorveRia.Common.Enums.Graphics.PrimitiveTopology;
using Queue = Silk.NET.Vulkan.Queue;
using Semaphore = Silk.NET.Vulkan.Semaphore;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Vulkan implementation of shared IRenderStateManager interface.
/// </summary>
public sealed partial class VkRenderStateManager : IRenderStateManager
{
    /// <summary>
    /// Переключает общие конвейеры на собственные конвейеры HDR-цели (кэшируются
    /// по формату цвета, числу сэмплов и наличию глубины); прежние сохраняются
    /// до SwapOutHdrPipelines.
    /// </summary>
    private void SwapInHdrPipelines(VkRenderTarget target)
    {
        // Targets that do not need their own pipelines keep the shared ones, and nothing is saved,
        // so _hdrSwapped stays false and a later SwapOutHdrPipelines does nothing.
        if (!NeedsOwnSharedPipelines(target))
        {
            return;
        }

        HdrPipelineSet? pipelines = EnsureHdrPipelines(target);
        // When no set can be built (the target has no render pass), this returns before saving
        // anything, so the shared pipelines stay in place.
        if (pipelines == null)
        {
            return;
        }

        // The current pipelines are saved before any of them is replaced. The saved fields hold
        // only one set, so each swap-in must be followed by SwapOutHdrPipelines before the next
        // swap-in.
        _hdrSavedLine = _linePipeline;
        _hdrSavedText = _textPipeline;
        _hdrSavedColorQuad = _colorQuadPipeline;
        _hdrSavedTexturedQuad = _texturedQuadPipeline;
        _hdrSavedTexturedQuadKeepAlpha = _texturedQuadPipelineKeepAlpha;
        _hdrSwapped = true;

        // A slot is replaced only when its HDR pipeline was built. A slot whose creation failed
        // keeps the shared pipeline.
        if (pipelines.Line != null)
        {
            // BeginFrame — при первом использовании конвейера линий в кадре.
            long frame = _ctx.FrameCounter;
            // LineFrame records the frame counter of the last BeginFrame on this cached set.
            // Several swap-ins in one frame therefore call BeginFrame once: two swaps in frame 40
            // give one call, and the next call comes in frame 41.
            if (pipelines.LineFrame != frame)
            {
                pipelines.Line.BeginFrame();
                pipelines.LineFrame = frame;
            }

            _linePipeline = pipelines.Line;
        }
        if (pipelines.Text != null) { _textPipeline = pipelines.Text; }
        if (pipelines.ColorQuad != null) { _colorQuadPipeline = pipelines.ColorQuad; }
        if (pipelines.TexturedQuad != null) { _texturedQuadPipeline = pipelines.TexturedQuad; }
        if (pipelines.TexturedQuadKeepAlpha != null) { _texturedQuadPipelineKeepAlpha = pipelines.TexturedQuadKeepAlpha; }
    }

    /// <summary>Возвращает конвейеры к обычным.</summary>
    private void SwapOutHdrPipelines()
    {
        // Without a matching swap-in, this call does nothing, so callers can run it after drawing
        // to any target.
        if (!_hdrSwapped)
        {
            return;
        }

        _hdrSwapped = false;
        _linePipeline = _hdrSavedLine;
        _textPipeline = _hdrSavedText;
        _colorQuadPipeline = _hdrSavedColorQuad;
        _texturedQuadPipeline = _hdrSavedTexturedQuad;
        _texturedQuadPipelineKeepAlpha = _hdrSavedTexturedQuadKeepAlpha;
        // The saved fields are cleared after restoring, so they do not keep the HDR-era pipelines
        // referenced between swaps.
        _hdrSavedLine = null;
        _hdrSavedText = null;
        _hdrSavedColorQuad = null;
        _hdrSavedTexturedQuad = null;
        _hdrSavedTexturedQuadKeepAlpha = null;
    }

    /// <summary>
    /// Кэшированный набор собственных конвейеров HDR-цели. Ключ — формат цвета,
    /// число сэмплов и наличие глубины.
    /// </summary>
    private HdrPipelineSet? EnsureHdrPipelines(VkRenderTarget target)
    {
        (TextureFormat Color, int Samples, bool Depth) key = (target.ColorFormat, target.Samples, target.HasDepthAttachment);
        // Targets with the same format, sample count and depth flag share one set. That set is
        // built against the render pass of the first such target seen here.
        if (_hdrPipelines.TryGetValue(key, out HdrPipelineSet? existing))
        {
            return existing;
        }

        RenderPass renderPass = target.VkRenderPass;
        // A null render pass returns null without adding anything to the cache, so a later call
        // tries again once the target has its pass.
        if (renderPass.Handle == 0)
        {
            return null;
        }

        // Each of the five pipelines is built on its own through TryCreate. An exception or an
        // invalid result leaves only that slot null. The set is cached with its nulls, so failed
        // slots are not retried for this key.
        HdrPipelineSet set = new HdrPipelineSet();
        set.Line = TryCreate("line", () =>
        {
            VkLinePipeline created = new VkLinePipeline(_ctx);
            created.Create(renderPass, target.HasDepthAttachment);
            return created.IsValid ? created : Dispose(created);
        });
        set.Text = TryCreate("text", () =>
        {
            VkTextPipeline created = new VkTextPipeline(_ctx);
            created.Create(renderPass, false);
            return created.IsValid ? created : Dispose(created);
        });
        set.ColorQuad = TryCreate("color quad", () =>
        {
            VkColorQuadPipeline created = new VkColorQuadPipeline(_ctx);
            created.Create(renderPass);
            return created.IsValid ? created : Dispose(created);
        });
        set.TexturedQuad = TryCreate("textured quad", () =>
        {
            VkTexturedQuadPipeline created = new VkTexturedQuadPipeline(_ctx);
            // The two textured-quad variants differ only in the last Create argument: false here,
            // true for the keep-alpha slot below.
            created.Create(renderPass, false, false, false);
            return created.IsValid ? created : Dispose(created);
        });
        set.TexturedQuadKeepAlpha = TryCreate("textured quad keep-alpha", () =>
        {
            VkTexturedQuadPipeline created = new VkTexturedQuadPipeline(_ctx);
            created.Create(renderPass, false, false, true);
            return created.IsValid ? created : Dispose(created);
        });

        // Placeholders {0}–{4} report which slots were built. {5} is the color format, and {6} is
        // empty or, for a multisampled target, a suffix such as ", MSAA ×4".
        Logger.Info("Цель кадра 3D ({5}{6}): общие конвейеры собраны под её проход (линии {0}, текст {1}, квады {2}/{3}/{4})",
            set.Line != null, set.Text != null, set.ColorQuad != null, set.TexturedQuad != null, set.TexturedQuadKeepAlpha != null,
            target.ColorFormat, target.IsMultisampled ? ", MSAA ×" + target.Samples : "");
        _hdrPipelines[key] = set;
        return set;
    }

    /// <summary>
    /// Disposes the pipeline and returns null, so each factory lambda can turn an invalid pipeline
    /// into "not created" in a single conditional expression.
    /// </summary>
    private static T? Dispose<T>(T pipeline) where T : class, IDisposable
    {
        pipeline.Dispose();
        return null;
    }

    /// <summary>
    /// Catches any exception from the factory, logs it under the given name and returns null. One
    /// failing pipeline therefore does not stop the others in EnsureHdrPipelines from being built.
    /// </summary>
    private T? TryCreate<T>(string name, Func<T?> create) where T : class
    {
        try
        {
            return create();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "HDR-цель кадра 3D: конвейер «{0}» не собрался", name);
            return null;
        }
    }

    /// <summary>
    /// Освобождает ресурсы скрытой 3D-вкладки: G-буфер, буфер глубины TAA, экранные
    /// снимки и пирамиду Hi-Z. Возвращает false, пока идёт кадр или открыт G-проход.
    /// </summary>
    public bool ReleaseHiddenSceneViewTargets(out double releasedMb)
    {
        releasedMb = 0.0;
        // Nothing is released while a frame is recording or the G-buffer pass is open; releasedMb
        // stays 0 in that case.
        if (_hasActiveFrame || _gbufferPassOpen)
        {
            return false;
        }

        if (_sceneGBuffer != null)
        {
            // Estimates the G-buffer at 24 bytes per pixel: 1920×1080 gives 49,766,400 bytes,
            // about 47.46 MB.
            releasedMb += (double)_sceneGBuffer.Width * _sceneGBuffer.Height * 24.0 / (1024.0 * 1024.0);
            // The fixture-light state is detached from the G-buffer before it is disposed, so it
            // no longer refers to the disposed object.
            _ctx.FixtureLights.LiveDeferredSource = null;
            _sceneGBuffer.Dispose();
            _sceneGBuffer = null;
        }

        if (_taaDepthImage.Handle != 0)
        {
            // Estimates the TAA depth image at 8 bytes per pixel: 1920×1080 gives 16,588,800
            // bytes, about 15.82 MB.
            releasedMb += (double)_taaDepthWidth * _taaDepthHeight * 8.0 / (1024.0 * 1024.0);
            DestroyTaaDepthImage();
        }

        // Screen snapshots are released only if they were already created. Neither their memory
        // nor the Hi-Z pyramid's is added to releasedMb.
        _ctx.ScreenColorIfCreated?.Release();
        _ctx.ScreenReflectionHalfIfCreated?.Release();
        _ctx.ScreenAoDepthIfCreated?.Release();
        // Forgets the AO snapshot owner and view together with the released images.
        _screenAoOwner = null;
        _screenAoSnapshotView = default;

        DisposeSceneHiZ();
        return true;
    }

    /// <summary>Кэшированный под текущую инлайн-цель конвейер FXAA (по формату цвета,
    /// глубине и числу сэмплов).</summary>
    private VkFxaaPipeline? FxaaPipelineForInlineTarget()
    {
        // The FXAA pipeline follows the current inline offscreen target; with no such target there
        // is nothing to build for.
        VkRenderTarget? target = _inlineOffscreenTarget;
        if (target == null)
        {
            return null;
        }

        (TextureFormat Format, bool Depth, int Samples) key = (target.ColorFormat, target.HasDepthAttachment, target.Samples);
        // The whole lookup-or-create step runs under _inlineFxaaLock, so concurrent callers asking
        // for the same key build at most one pipeline.
        lock (_inlineFxaaLock)
        {
            if (_inlineFxaaPipelines.TryGetValue(key, out VkFxaaPipeline? cached))
            {
                return cached;
            }

            VkFxaaPipeline? pipeline = null;
            try
            {
                // With a null render pass, pipeline stays null, and that null is cached below.
                if (target.VkRenderPass.Handle != 0)
                {
                    VkFxaaPipeline candidate = new VkFxaaPipeline(_ctx);
                    candidate.Create(target.VkRenderPass);
                    if (candidate.IsValid)
                    {
                        pipeline = candidate;
                    }
                    else
                    {
                        candidate.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "VkRenderStateManager: failed to create inline-target FXAA pipeline");
                pipeline?.Dispose();
                pipeline = null;
            }

            // Null results are cached as well. A key whose build failed or had no render pass is
            // not tried again, and every later call returns null for it.
            _inlineFxaaPipelines[key] = pipeline;
            return pipeline;
        }
    }

    /* ---------------- IRenderStateManager drawing verbs ---------------- */

    public void DrawArrays(PrimitiveTopology topology, int first, int count)
    {
        VkShaderProgram? shader = VkShaderProgram.CurrentActive;
        if (shader == null)
        {
            return;
        }

        // The scene grid shader takes its own path and never reaches the ISF pipeline.
        if (shader.Name == "ShaderSceneGrid")
        {
            // Inside an active frame, with a recording command buffer and an open render pass, the
            // grid is drawn into that pass. Otherwise it goes to the current offscreen target, and
            // with neither it is skipped.
            if (_hasActiveFrame && _activeCmd.Handle != 0 && _activeRenderPass.Handle != 0)
            {
                DrawSceneGridInActiveFrame(shader);
                return;
            }

            if (_currentOffscreenRT != null)
            {
                DrawSceneGrid(shader);
            }

            return;
        }

        // Геометрия сцены рисуется своим конвейером, не здесь.
        if (SceneShaderNames.Contains(shader.Name))
        {
            return;
        }

        // Non-scene shaders are drawn through the per-FBO ISF pipeline.
        if (shader.IsActive && shader.IsCompiled && _currentDrawFbo != 0 && _graphicsDevice != null)
        {
            VkRenderTarget? target = _graphicsDevice.ResolveRenderTarget(_currentDrawFbo);
            if (target != null)
            {
                // The ISF pipeline is created on first use. If it could not be created, the
                // null-conditional call skips the draw.
                EnsureIsfPipeline();
                _isfPipeline?.Draw(shader, target, shader.UniformCache, _textureBindings);
                return;
            }

            // The framebuffer id is set, but the device has no render target for it, so nothing is
            // drawn.
            Logger.Warn("DrawArrays: shader '{Name}' fbo={Fbo} — ResolveRenderTarget returned null",
                shader.Name, _currentDrawFbo);
            return;
        }

        Logger.Warn("DrawArrays: shader '{Name}' NOT routed to ISF pipeline — isActive={Active} isCompiled={Compiled} fbo={Fbo} device={Dev}",
            shader.Name, shader.IsActive, shader.IsCompiled, _currentDrawFbo, _graphicsDevice != null);
    }

    private void EnsureIsfPipeline()
    {
        // The pipeline is created once and reused for every later ISF draw.
        if (_isfPipeline != null)
        {
            return;
        }

        // With no context or device, the field stays null and the next call tries again.
        if (_ctx == null || _graphicsDevice == null)
        {
            return;
        }

        _isfPipeline = new VkIsfPipeline(_ctx, _graphicsDevice);
    }

    /* ---------------- Запечённые огни приборов ---------------- */

    public void SetBakedFixtureLight(BakedFixtureLightData? data) => _ctx.FixtureLights.Baked = data;

    /// <summary>
    /// Reads the context's baked light count.
    /// </summary>
    public int BakedFixtureLightsInFrame => _ctx.FixtureLights.BakedLightCount;

    /// <summary>
    /// Baking is reported as supported exactly when the context reports ray-query support.
    /// </summary>
    public bool FixtureLightBakeSupported => _ctx.RayQuerySupported;

    /// <summary>Шаг запекания.</summary>
    public FixtureLightBakeStep RunFixtureLightBakeChunk(FixtureLightBakeJob job, int lightTextureId, float falloffReferenceUnits)
    {
        try
        {
            // A null job returns Failed without any problem message, since there is no job to
            // store it on.
            if (job == null)
            {
                return FixtureLightBakeStep.Failed;
            }

            // A texture id of 0, or one the device cannot resolve, gives MissingTextures and
            // records the reason on the job.
            VkTexture? lightTexture = lightTextureId != 0 ? _graphicsDevice?.ResolveTexture(lightTextureId) : null;
            if (lightTexture == null)
            {
                job.LastProblem = "нет текстуры приборов";
                return FixtureLightBakeStep.MissingTextures;
            }

            // The baker is created on the first chunk and reused for all later chunks.
            _lightBaker ??= new VkLightBaker(_ctx);

            // The previous falloff reference is saved so the finally block can put it back; the
            // override lasts only for this chunk.
            float falloffReferenceBefore = _ctx.FixtureLights.FalloffReference;
            try
            {
                // Values that are not positive or not finite become 0. For example, 12.5 stays
                // 12.5, while -3, NaN and infinity all become 0.
                _ctx.FixtureLights.FalloffReference = falloffReferenceUnits > 0f && float.IsFinite(falloffReferenceUnits)
                    ? falloffReferenceUnits
                    : 0f;
                return _lightBaker.Run(job, lightTexture, _ctx.FixtureLights.FalloffReference);
            }
            finally
            {
                // Restored even when Run throws, so a failed chunk does not leave the override in
                // the shared context.
                _ctx.FixtureLights.FalloffReference = falloffReferenceBefore;
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes Failed, and its message is stored as the job's last problem
            // when there is a job.
            Logger.Error(ex, "VkRSM.RunFixtureLightBakeChunk failed");
            if (job != null)
            {
                job.LastProblem = ex.Message;
            }
            return FixtureLightBakeStep.Failed;
        }
    }

    /// <summary>
    /// Линейный конвейер под цель кадра инлайн-пути: вариант общего конвейера
    /// для этой цели, иначе сам общий.
    /// </summary>
    private VkLinePipeline? ResolveLinePipeline()
    {
        VkLinePipeline? shared = _linePipeline;
        // With no shared line pipeline there is nothing to draw with.
        if (shared == null) { return null; }
        VkRenderTarget? target = OffscreenTarget;
        if (target == null) { return shared; }
        // Uses the shared pipeline's variant for the current offscreen target if it has one,
        // otherwise the shared pipeline itself.
        return shared.VariantFor(target) ?? shared;
    }

    /* ---------- Векторы движения объектов (FSR) ---------- */

    public int SceneObjectMotionDrawn { get; private set; }

    /// <summary>
    /// Взводит сбор векторов движения объектов на кадр цели 3D; иначе сбрасывает
    /// трекер.
    /// </summary>
    public void ArmSceneObjectMotion(TorveRia.Common.Interfaces.Graphics.IRenderTarget? sceneTarget)
    {
        // Notes and staging bytes are discarded on every call, armed or not, so nothing carries
        // over from an earlier frame.
        _objectMotionNotes.Clear();
        _objectMotionStagingUsed = 0;
        // Collection is armed only for a Vulkan render target, and only when the
        // object-motion-vector frame switch is on.
        if (sceneTarget is VkRenderTarget target && SceneFrameSwitches.IsOn(SceneFramePass.ObjectMotionVectors))
        {
            _objectMotionTarget = target;
            // The armed frame number is compared with the current frame counter by both collection
            // and TakeSceneObjectMotion, so one arming covers one frame only.
            _objectMotionArmedFrame = _ctx.FrameCounter;
            _objectMotionTracker.BeginFrame();
            return;
        }

        // Without arming, the tracker is reset, which drops any history it kept from earlier
        // frames.
        _objectMotionTarget = null;
        _objectMotionTracker.Reset();
    }

    /// <summary>
    /// Идёт ли сбор в текущем кадре: взведённый кадр цели 3D, её цель инлайн-пути,
    /// без сетчатого просмотра.
    /// </summary>
    private bool ObjectMotionCollecting =>
        _objectMotionTarget != null &&
        _objectMotionArmedFrame == _ctx.FrameCounter &&
        ReferenceEquals(_inlineOffscreenTarget, _objectMotionTarget) &&
        !_wireframe;

    /// <summary>
    /// Записывает объект кадра, если он сдвинулся: крупная геометрия с
    /// штампом содержимого берётся из кэша мешей, прочая копируется.
    /// </summary>
    private void NoteObjectMotion(IntPtr vertices, int vertexCount, IntPtr indices, int indexCount,
        ref Matrix4 mvp, ref Matrix4 model, long contentStamp)
    {
        // Skipped when collection is off, when either pointer is null, or when there are fewer
        // than 3 indices, which is less than one triangle.
        if (!ObjectMotionCollecting || vertices == IntPtr.Zero || indices == IntPtr.Zero || indexCount < 3)
        {
            return;
        }

        // The tracker key is the content stamp when one is given. Otherwise it is the vertex
        // address ORed with DynamicKeyBit.
        long slotKey = contentStamp != 0
            ? contentStamp
            : vertices.ToInt64() | DynamicKeyBit;
        // The tracker compares this model matrix with what it holds for the key and returns a note
        // number. An object that has not moved is not recorded.
        int note = _objectMotionTracker.Note(slotKey, in model, out bool moved);
        if (!moved)
        {
            return;
        }

        // Estimates the geometry size as vertexCount × ObjectMotionVertexStride plus 4 bytes per
        // index; 1,000 indices alone add 4,000 bytes.
        long dataBytes = (long)vertexCount * ObjectMotionVertexStride + (long)indexCount * sizeof(uint);
        // Geometry goes to the cache tier only when it has a content stamp, the mesh cache is
        // enabled and the estimate is at least 4096 bytes. Everything else is copied into staging.
        bool cacheTier = contentStamp != 0 && !VkSceneMeshPipeline.MeshCacheDisabled &&
                         dataBytes >= 4096;

        ObjectMotionNote entry = new ObjectMotionNote { Note = note, IndexCount = indexCount, Mvp = mvp, Model = model };
        if (cacheTier)
        {
            // A cache-tier entry stores only the stamp. TakeSceneObjectMotion later looks the
            // buffer up in SceneMeshCache and drops the entry if the stamp is not there.
            entry.CacheStamp = contentStamp;
        }
        else if (!CopyObjectMotionGeometry(vertices, vertexCount, ObjectMotionVertexStride, indices, indexCount, ref entry))
        {
            // If the copy is refused (no vertices, or staging would pass its limit), the moved
            // object is not recorded this frame.
            return;
        }

        // Entries are appended in call order. FindObjectMotionNote searches them by binary search,
        // which only works if note numbers ascend in that order.
        _objectMotionNotes.Add(entry);
    }

    /// <summary>
    /// Копирует позиции вершин и индексы объекта в промежуточный буфер кадра.
    /// </summary>
    private unsafe bool CopyObjectMotionGeometry(IntPtr vertices, int vertexCount, int stride,
        IntPtr indices, int indexCount, ref ObjectMotionNote entry)
    {
        // Each vertex takes a 32-byte slot and each index 4 bytes. With 0 bytes used, 100 vertices
        // and 300 indices: vertexBytes 3200, indexBytes 1200, needed 4400. The vertex offset is 0,
        // the index offset is 3200, and 4400 bytes count as used afterwards.
        long vertexBytes = vertexCount * 32L;
        long indexBytes = indexCount * 4L;
        long needed = _objectMotionStagingUsed + vertexBytes + indexBytes;
        // The staging buffer never grows past 33,554,432 bytes (32 MiB). A copy that would cross
        // that limit, or one with no vertices, is refused and writes nothing.
        if (vertexCount <= 0 || needed > 33554432L)
        {
            return false;
        }

        if (needed > _objectMotionStaging.Length)
        {
            // The buffer grows to the larger of needed and twice its current length, capped at the
            // limit. From 4 MiB with 5 MiB needed, it grows to 8 MiB.
            Array.Resize(ref _objectMotionStaging, (int)Math.Min(33554432L, Math.Max(needed, _objectMotionStaging.Length * 2L)));
        }

        entry.CacheStamp = 0L;
        entry.VertexByteOffset = _objectMotionStagingUsed;
        entry.IndexByteOffset = (int)(_objectMotionStagingUsed + vertexBytes);
        // Pins the managed array so raw pointers into it stay valid during the copy.
        fixed (byte* staging = _objectMotionStaging)
        {
            byte* src = (byte*)vertices;
            byte* dst = staging + entry.VertexByteOffset;
            // Only 12 bytes per vertex are copied: a Vector3 read at byte 20 of each source vertex
            // (using the caller's stride) and written at byte 20 of its destination slot. The rest
            // of each slot is left as it was.
            for (int i = 0; i < vertexCount; i++)
            {
                *(Vector3*)(dst + i * ObjectMotionVertexStride + 20) =
                    *(Vector3*)(src + (long)i * stride + 20);
            }

            // Indices are copied byte for byte as 32-bit values; they refer to vertex positions
            // inside this entry's own vertex block.
            System.Buffer.MemoryCopy((void*)indices, staging + entry.IndexByteOffset, indexBytes, indexBytes);
        }

        // The int cast holds because needed has already been checked to be at most 32 MiB.
        _objectMotionStagingUsed = (int)needed;
        return true;
    }

    /// <summary>
    /// Экземпляры одной геометрии: матрицы MVP и модели лежат парами; геометрия
    /// копируется один раз на все сдвинувшиеся экземпляры.
    /// </summary>
    private unsafe void NoteObjectMotionInstanced(IntPtr vertices, int vertexCount, int vertexStride,
        IntPtr indices, int indexCount, IntPtr instances, int instanceCount)
    {
        if (!ObjectMotionCollecting || vertices == IntPtr.Zero || indices == IntPtr.Zero || instances == IntPtr.Zero
                || indexCount < 3 || instanceCount <= 0)
        {
            return;
        }

        // Every instance uses the same key: the vertex address ORed with InstancedKeyBit.
        long slotKey = vertices.ToInt64() | InstancedKeyBit;
        // The instance buffer holds two matrices per instance. Instance i has its MVP at words[2i]
        // and its model at words[2i+1], so instance 3 reads words[6] and words[7].
        Matrix4* words = (Matrix4*)instances;
        ObjectMotionNote entry = default;
        bool geometryCopied = false;
        for (int i = 0; i < instanceCount; i++)
        {
            Matrix4 mvp = words[i * 2];
            Matrix4 model = words[i * 2 + 1];
            int note = _objectMotionTracker.Note(slotKey, in model, out bool moved);
            if (!moved)
            {
                continue;
            }

            // Geometry is copied only when the first moved instance appears, so a batch where
            // nothing moved uses no staging.
            if (!geometryCopied)
            {
                // Одна копия геометрии на все экземпляры.
                if (!CopyObjectMotionGeometry(vertices, vertexCount, vertexStride, indices,
                        indexCount, ref entry))
                {
                    // If the copy is refused, the remaining instances are not recorded. No note
                    // has been added for this batch at that point, because none can be added
                    // before the copy succeeds.
                    return;
                }

                geometryCopied = true;
            }

            // Each note is a copy of the shared entry, so all moved instances point at the same
            // staged vertex and index offsets.
            ObjectMotionNote copy = entry;
            copy.Note = note;
            copy.IndexCount = indexCount;
            copy.Mvp = mvp;
            copy.Model = model;
            _objectMotionNotes.Add(copy);
        }
    }

    /// <summary>
    /// Векторы движения объектов кадра цели 3D для FSR: сдвинувшиеся объекты
    /// с матрицами прошлого кадра.
    /// </summary>
    private unsafe IReadOnlyList<ObjectMotionDraw> TakeSceneObjectMotion(in SceneFsr3Request request)
    {
        // The same list object is cleared and returned on every call; its contents last only until
        // the next call.
        _objectMotionDraws.Clear();
        SceneObjectMotionDrawn = 0;
        // Not armed this frame: returns the empty list and leaves notes and staging as they are.
        if (_objectMotionTarget == null)
        {
            return _objectMotionDraws;
        }

        // Disarms at once, so a second call in the same frame returns nothing.
        _objectMotionTarget = null;
        // Arming from an earlier frame is stale, so its notes and staging bytes are discarded.
        if (_objectMotionArmedFrame != _ctx.FrameCounter)
        {
            _objectMotionNotes.Clear();
            _objectMotionStagingUsed = 0;
            return _objectMotionDraws;
        }

        try
        {
            // On a reset request, the tracker ends the frame but no draws are produced.
            if (request.Reset)
            {
                _objectMotionTracker.EndFrame();
                return _objectMotionDraws;
            }

            // Resolve fills _objectMotionMoved with the objects that moved, including each one's
            // previous model matrix.
            _objectMotionTracker.Resolve(_objectMotionMoved);
            if (_objectMotionMoved.Count == 0)
            {
                return _objectMotionDraws;
            }

            Buffer stagedVerts = default;
            // All staged bytes go into one rented draw buffer, so the staged vertex and index
            // offsets of the entries point into that buffer.
            if (_objectMotionStagingUsed > 0)
            {
                (Buffer Buffer, DeviceMemory Memory, nint Mapped) staged = _ctx.RentDrawBuffer((ulong)_objectMotionStagingUsed);
                fixed (byte* staging = _objectMotionStaging)
                {
                    System.Buffer.MemoryCopy(staging, (void*)staged.Mapped, _objectMotionStagingUsed, _objectMotionStagingUsed);
                }

                stagedVerts = staged.Buffer;
            }

            foreach (TorveRia.Common.Graphics.ObjectMotionTracker.Moved moved in _objectMotionMoved)
            {
                // A moved object without a matching note in this frame is skipped.
                int objIndex = FindObjectMotionNote(moved.Note);
                if (objIndex < 0)
                {
                    continue;
                }

                ObjectMotionNote note = _objectMotionNotes[objIndex];
                // The tracker's previous matrix is passed, together with the note's current model
                // and MVP and the request's reprojection, to TryPrevClipMatrix. Objects for which
                // it returns false are skipped.
                Matrix4 prevMvp = moved.PrevModel;
                if (!TorveRia.Common.Graphics.ObjectMotionTracker.TryPrevClipMatrix(
                        in prevMvp, in note.Model, in note.Mvp,
                        request.Reprojection, out Matrix4 prevClip))
                {
                    continue;
                }

                // Cache-tier entries draw from the mesh cache buffer at offset 0 for vertices and
                // at the entry's index offset. They are dropped if the stamp is missing or the
                // buffer handle is null.
                if (note.CacheStamp != 0L)
                {
                    if (_ctx.SceneMeshCache.TryGet(note.CacheStamp, out VkSceneMeshBufferCache.Entry? cached)
                        && cached != null && cached.Buffer.Handle != 0)
                    {
                        _objectMotionDraws.Add(new ObjectMotionDraw(
                            cached.Buffer, 0, cached.Buffer, cached.IndexByteOffset,
                            (uint)note.IndexCount, note.Mvp, prevClip));
                    }
                }
                else if (stagedVerts.Handle != 0)
                {
                    _objectMotionDraws.Add(new ObjectMotionDraw(
                        stagedVerts, (ulong)note.VertexByteOffset,
                        stagedVerts, (ulong)note.IndexByteOffset,
                        (uint)note.IndexCount, note.Mvp, prevClip));
                }
            }

            // The tracker ends the frame only on the path without exceptions; on failure it is
            // reset instead.
            _objectMotionTracker.EndFrame();
        }
        catch (Exception ex)
        {
            // Any exception resets the tracker and returns an empty list, so no partial draw list
            // leaves this method.
            Logger.Warn("VkRenderStateManager: векторы движения объектов не собраны — {Msg}", ex.Message);
            _objectMotionTracker.Reset();
            _objectMotionDraws.Clear();
        }
        finally
        {
            // Notes and staging are cleared whether or not the try block finished, ready for the
            // next armed frame.
            _objectMotionNotes.Clear();
            _objectMotionStagingUsed = 0;
        }

        return _objectMotionDraws;
    }

    /// <summary>
    /// Двоичный поиск записи по номеру объекта; записи упорядочены по номеру.
    /// </summary>
    private int FindObjectMotionNote(int note)
    {
        // Ordinary binary search. For notes [2, 5, 9] searching 9: mid 1 gives 5 < 9, so lo
        // becomes 2; mid 2 gives 9, and the index 2 is returned. A note that is absent returns -1.
        int lo = 0;
        int hi = _objectMotionNotes.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int value = _objectMotionNotes[mid].Note;
            if (value == note)
            {
                return mid;
            }

            if (value < note)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return -1;
    }

    private static bool HasNaNOrInf(ref Matrix4 value)
    {
        // Checks all 16 elements and returns true at the first NaN or infinity.
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                float v = value[r, c];
                if (float.IsNaN(v) || float.IsInfinity(v))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public void DrawQuadPosUv(float[] vertexData)
    {
        // Full-screen quad: drawn into the current offscreen FBO, sampling the bound unit 0.
        VkShaderProgram? shader = VkShaderProgram.CurrentActive;

        // An effect-render shader with a matte, mask or path mask in its cached uniforms uses the
        // effect pipeline. Everything else is drawn as a plain textured quad.
        if (shader != null && shader.Name == "ShaderEffectRender" && shader.IsCompiled &&
            NeedsEffectPipeline(shader))
        {
            DrawEffectRenderQuad(shader, vertexData);
            return;
        }

        // The source is the texture bound to unit 0; with nothing bound there, or id 0, nothing is
        // drawn.
        if (!_textureBindings.TryGetValue(0, out int sourceId) || sourceId == 0)
        {
            return;
        }

        if (_graphicsDevice == null || _ctx == null)
        {
            return;
        }

        VkTexture? source = _graphicsDevice.ResolveTexture(sourceId);
        if (source == null)
        {
            return;
        }

        // Destination: the FBO's color attachment, otherwise the current draw texture.
        VkTexture? dest = null;
        // The destination is the current draw buffer's color texture of the current framebuffer.
        // Failing that, it is the current draw texture, and with neither nothing is drawn.
        VkRenderTarget? fboRT = _graphicsDevice.ResolveRenderTarget(_currentDrawFbo);
        if (fboRT != null)
        {
            dest = fboRT.GetColorTexture(_currentDrawBuffer);
        }
        else if (_currentDrawTextureId != 0)
        {
            dest = _graphicsDevice.ResolveTexture(_currentDrawTextureId);
        }
        if (dest == null)
        {
            return;
        }

        // Uses the shader's MVP uniform when it has one; otherwise, or with no active shader, the
        // identity matrix.
        Matrix4 mvp = Matrix4.Identity;
        if (shader != null && !shader.TryGetUniform<Matrix4>("MVP", out mvp))
            mvp = Matrix4.Identity;

        EnsureOffscreenQuadInitialized();
        // If the offscreen quad pipeline failed to initialize, the draw is skipped.
        if (_offscreenQuadPipeline is { IsValid: true })
        {
            // With OpenTK's row-vector order, the translation is applied before mvp: a vertex at
            // (0.5, 0.5) moves to (0, 0) before the shader's matrix is applied.
            Matrix4 itsMvp = Matrix4.CreateTranslation(-0.5f, -0.5f, 0.0f) * mvp;

            DrawQuadPosUvOffscreen(source, dest, itsMvp);
        }
    }

    private static bool NeedsEffectPipeline(VkShaderProgram shader)
    {
        object? matteCountBox;
        int matteCount;
        // A value counts only if it is cached as a boxed int; a missing uniform or one of another
        // type counts as no matte or mask. Any one of the three checks being positive or nonzero
        // is enough.
        if (shader.UniformCache.TryGetValue("uMatteCount", out matteCountBox) && matteCountBox is int)
        {
            matteCount = (int)matteCountBox;
            if (matteCount > 0)
            {
                return true;
            }
        }

        object? maskCountBox;
        int hasMask0;
        if (shader.UniformCache.TryGetValue("uHasMask0", out maskCountBox) && maskCountBox is int)
        {
            hasMask0 = (int)maskCountBox;
            if (hasMask0 != 0)
            {
                return true;
            }
        }

        object? pathMaskPresenceBox;
        int hasPathMask;
        if (shader.UniformCache.TryGetValue("uHasPathMask", out pathMaskPresenceBox) && pathMaskPresenceBox is int)
        {
            hasPathMask = (int)pathMaskPresenceBox;
            if (hasPathMask != 0)
            {
                return true;
            }
        }

        return false;
    }

    private void DrawEffectRenderQuad(VkShaderProgram shader, float[] vertexData)
    {
        if (_graphicsDevice == null || _ctx == null)
        {
            return;
        }

        VkTexture? dest = null;
        // The destination is resolved the same way as in DrawQuadPosUv: the framebuffer color
        // attachment first, then the draw texture.
        VkRenderTarget? fboRT = _graphicsDevice.ResolveRenderTarget(_currentDrawFbo);
        if (fboRT != null)
        {
            dest = fboRT.GetColorTexture(_currentDrawBuffer);
        }
        else if (_currentDrawTextureId != 0)
        {
            dest = _graphicsDevice.ResolveTexture(_currentDrawTextureId);
        }

        if (dest == null)
        {
            return;
        }

        // The effect pipeline is created on first use and kept for later quads.
        if (_effectRenderPipeline == null)
        {
            _effectRenderPipeline = new VkEffectRenderPipeline(_ctx, _graphicsDevice);
        }

        _effectRenderPipeline.Draw(shader, dest, _textureBindings, vertexData);
    }

    private void EvictOffscreenFramebuffer(int textureId)
    {
        // Drop every cached framebuffer that was created from this destination texture.
        List<(int, int, int)> keysToRemove = new List<(int, int, int)>();
        // Cache keys hold the destination texture id in their first item. Keys are collected first
        // and removed in a second pass, so the dictionary is not changed while it is being
        // enumerated.
        foreach (KeyValuePair<(int, int, int), Framebuffer> pair in _offscreenFbCache)
        {
            if (pair.Key.Item1 == textureId)
            {
                keysToRemove.Add(pair.Key);
            }
        }

        foreach ((int, int, int) key in keysToRemove)
        {
            if (_offscreenFbCache.Remove(key, out Framebuffer fb) && fb.Handle != 0)
            {
                // Removed framebuffers are handed to the context's deferred destroy instead of
                // being destroyed at once.
                _ctx.DeferDestroyFramebuffer(fb);
            }
        }
    }

    private void EnsureOffscreenQuadInitialized()
    {
        if (_offscreenQuadInitialized)
        {
            return;
        }

        // The flag is set before the build is attempted, so a failure is logged once and not
        // retried. The pipeline may then stay null or invalid, which is why DrawQuadPosUv checks
        // IsValid.
        _offscreenQuadInitialized = true;
        try
        {
            CreateOffscreenQuadRenderPass();
            _offscreenQuadPipeline = new VkTexturedQuadPipeline(_ctx);
            _offscreenQuadPipeline.Create(_offscreenQuadRenderPass, true, false, false);
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRenderStateManager: Failed to initialize offscreen quad pipeline");
        }
    }

    /// <summary>
    /// Lazily create the offscreen text pipeline.
    /// </summary>
    internal VkTextPipeline? EnsureOffscreenTextPipeline()
    {
        if (_offscreenTextInitialized)
        {
            return _offscreenTextPipeline;
        }

        // Set before the attempt: after any outcome, later calls return the stored pipeline, or
        // null, without trying again.
        _offscreenTextInitialized = true;
        try
        {
            RenderPass renderPass = GetOrCreateOffscreenTextRenderPass();
            if (renderPass.Handle == 0)
            {
                Logger.Error("VkRenderStateManager: Cannot create offscreen text pipeline — no text render pass");
                return null;
            }

            _offscreenTextPipeline = new VkTextPipeline(_ctx);
            _offscreenTextPipeline.Create(renderPass, false);
            // A pipeline that was built but is not valid is only logged. It is kept and returned
            // as is.
            if (!_offscreenTextPipeline.IsValid)
            {
                Logger.Warn("VkRenderStateManager: Offscreen text pipeline created but not valid");
            }
            else
            {
                Logger.Info("VkRenderStateManager: Offscreen text pipeline created successfully");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRenderStateManager: Failed to create offscreen text pipeline");
            _offscreenTextPipeline?.Dispose();
            _offscreenTextPipeline = null;
        }

        return _offscreenTextPipeline;
    }

    internal VkTextPipeline? EnsureOffscreenTextPipelineAlpha()
    {
        if (_offscreenTextAlphaInitialized)
        {
            return _offscreenTextPipelineAlpha;
        }

        _offscreenTextAlphaInitialized = true;
        try
        {
            RenderPass renderPass = GetOrCreateOffscreenTextRenderPass();
            if (renderPass.Handle == 0)
            {
                Logger.Error("VkRenderStateManager: Cannot create offscreen text (alpha) pipeline — no text render pass");
                return null;
            }

            _offscreenTextPipelineAlpha = new VkTextPipeline(_ctx);
            // The alpha variant differs from the plain text pipeline only in the true second
            // argument. Both use the render pass from GetOrCreateOffscreenTextRenderPass.
            _offscreenTextPipelineAlpha.Create(renderPass, true);
            if (!_offscreenTextPipelineAlpha.IsValid)
            {
                Logger.Warn("VkRenderStateManager: Offscreen text (alpha) pipeline created but not valid");
            }
            else
            {
                Logger.Info("VkRenderStateManager: Offscreen text (alpha) pipeline created successfully");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRenderStateManager: Failed to create offscreen text (alpha) pipeline");
            _offscreenTextPipelineAlpha?.Dispose();
            _offscreenTextPipelineAlpha = null;
        }

        return _offscreenTextPipelineAlpha;
    }

    private VkMappingChannelsPipeline? EnsureOffscreenMappingChannelsPipeline()
    {
        if (_offscreenMappingChannelsInitialized)
        {
            return _offscreenMappingChannelsPipeline;
        }

        _offscreenMappingChannelsInitialized = true;
        try
        {
            // Mapping-channel pipelines use the offscreen quad render pass, so they draw into the
            // same kind of pass as the offscreen quad pipeline.
            RenderPass renderPass = GetOffscreenQuadRenderPass();
            if (renderPass.Handle == 0)
            {
                Logger.Error("VkRenderStateManager: Cannot create offscreen mapping-channels pipeline — no offscreen render pass");
                return null;
            }

            _offscreenMappingChannelsPipeline = new VkMappingChannelsPipeline(_ctx);
            _offscreenMappingChannelsPipeline.Create(renderPass);
            if (!_offscreenMappingChannelsPipeline.IsValid)
            {
                Logger.Warn("VkRenderStateManager: Offscreen mapping-channels pipeline created but not valid");
            }
            else
            {
                Logger.Info("VkRenderStateManager: Offscreen mapping-channels pipeline created successfully");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRenderStateManager: Failed to create offscreen mapping-channels pipeline");
            _offscreenMappingChannelsPipeline?.Dispose();
            _offscreenMappingChannelsPipeline = null;
        }

        return _offscreenMappingChannelsPipeline;
    }

    private VkFixtureQuadPipeline? EnsureOffscreenFixtureQuadPipeline()
    {
        if (_offscreenFixtureQuadInitialized)
        {
            return _offscreenFixtureQuadPipeline;
        }

        _offscreenFixtureQuadInitialized = true;
        try
        {
            // Fixture-quad pipelines use the same offscreen quad render pass. A null handle means
            // quad initialization failed, and since the flag is already set, this pipeline stays
            // null.
            RenderPass renderPass = GetOffscreenQuadRenderPass();
            if (renderPass.Handle == 0)
            {
                Logger.Error("VkRenderStateManager: Cannot create offscreen fixture-quad pipeline — no offscreen render pass");
                return null;
            }

            _offscreenFixtureQuadPipeline = new VkFixtureQuadPipeline(_ctx);
            _offscreenFixtureQuadPipeline.Create(renderPass);
            if (!_offscreenFixtureQuadPipeline.IsValid)
            {
                Logger.Warn("VkRenderStateManager: Offscreen fixture-quad pipeline created but not valid");
            }
            else
            {
                Logger.Info("VkRenderStateManager: Offscreen fixture-quad pipeline created successfully");
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "VkRenderStateManager: Failed to create offscreen fixture-quad pipeline");
            _offscreenFixtureQuadPipeline?.Dispose();
            _offscreenFixtureQuadPipeline = null;
        }

        return _offscreenFixtureQuadPipeline;
    }

    internal RenderPass GetOffscreenQuadRenderPass()
    {
        // Initialization runs first, so the render pass exists before it is returned. If the quad
        // setup failed, the handle may be null, which is what callers check.
        EnsureOffscreenQuadInitialized();
        return _offscreenQuadRenderPass;
    }
}
