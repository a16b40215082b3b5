using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Silk.NET.Vulkan;
using TorveRia.Common;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

// Background build of the attachment pipelines requested by scene effects, so that they are not
// created in the very frame where an effect starts requiring them.
//
// Each job creates a temporary compatible RenderPass from its recipe, registers its sample count,
// runs the build callback and destroys the RenderPass again. After a successful build the pipeline
// cache snapshot is saved.

internal sealed class VkPipelineWarmup
{
   // Number of workers at one time. "LS_PIPELINE_WARMUP_THREADS" overrides it (positive values, at most 8);
   // otherwise a quarter of the processor cores, between 1 and 4.
   internal static readonly int MaxParallel = ResolveMaxParallel(
      Environment.GetEnvironmentVariable("LS_PIPELINE_WARMUP_THREADS"), Environment.ProcessorCount);

   /// <summary>
   /// Turns the background build off.
   /// `LS_DISABLE_PIPELINE_WARMUP=1` — every request is reported as failed and the effect builds in the frame.
   /// </summary>
   internal static readonly bool Disabled =
      Environment.GetEnvironmentVariable("LS_DISABLE_PIPELINE_WARMUP") == "1";

   internal static Action<string> BeforeBuildForTests;

   /// <summary>
   /// Example: an unset or non-numeric value on 16 cores gives 16 / 4 = 4 workers; "12" gives 8;
   /// "0" or "-3" fall back to the core-based value.
   /// </summary>
   internal static int ResolveMaxParallel(string env, int processorCount) =>
      int.TryParse(env, out int value) && value > 0
         ? Math.Min(value, 8)
         : Math.Clamp(processorCount / 4, 1, 4);

   private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

   private readonly VkContext _ctx;
   private readonly object _gate = new();
   private readonly Dictionary<string, VkWarmupState> _states = new();
   private readonly Queue<Job> _queue = new();
   private readonly Stopwatch _batchClock = new();
   private int _workers;
   private int _building;
   private int _workerSerial;
   private bool _stopping;

   // Hold(): pauses the background build while held.
   private int _holds;

   // Packet progress: how many were accepted in the packet and how many have already been completed. Growth of `_batchTotal`
   // — acceptance, growth of `_batchDone` — completion, and the return to idle zeroes both.
   private int _batchTotal;
   private int _batchDone;

   internal VkPipelineWarmup(VkContext ctx) => _ctx = ctx ?? throw new ArgumentNullException(nameof(ctx));

   public VkWarmupState StateOf(string key)
   {
      lock (_gate)
         return _states.TryGetValue(key, out VkWarmupState state) ? state : VkWarmupState.None;
   }

   public VkWarmupState Request(string key, string title, VkRenderPassRecipe recipe, Action<RenderPass> build)
   {
      if (Disabled || key == null || recipe == null || build == null)
         return VkWarmupState.Failed;

      ScenePipelineWarmupProgress notify;

      lock (_gate)
      {
         // A repeated request creates no second job - the outcome is the same.
         if (_states.TryGetValue(key, out VkWarmupState existing))
            return existing;

         if (_stopping || _ctx.IsDeviceLost)
            return VkWarmupState.Failed;

         // Under Hold: do not create new jobs.
         if (_holds > 0)
            return VkWarmupState.None;

         _states[key] = VkWarmupState.Running;
         _queue.Enqueue(new Job { Key = key, Title = title, Recipe = recipe, Build = build });

         if (_batchTotal == 0)
            _batchClock.Restart();

         _batchTotal++;
         notify = new ScenePipelineWarmupProgress(_batchDone, _batchTotal, false, 0);

         // A new worker only when the idle ones do not cover the queue; the pool is limited to `MaxParallel`.
         if (_workers - _building < _queue.Count && _workers < MaxParallel)
         {
            _workers++;
            int serial = ++_workerSerial;
            new Thread(WorkerLoop, 16777216)
            {
               IsBackground = true,
               Name = serial == 1 ? "VkPipelineWarmup" : $"VkPipelineWarmup#{serial}"
            }.Start();
         }

         // Wakes idle workers and any WaitFor callers; the new Running state must be visible
         // before a worker can take the job.
         Monitor.PulseAll(_gate);
      }

      Logger.Info("PipelineWarmup: {Title} — сборка ушла в фон, кадр пока рисуется без него", title);
      // Raised outside the lock so a subscriber that calls back into this class cannot deadlock on
      // `_gate`.
      ScenePipelineWarmupStatus.Raise(notify);

      return VkWarmupState.Running;
   }

   public VkWarmupState WaitFor(string key)
   {
      lock (_gate)
      {
         // The 250 ms slice lets the wait notice `_stopping` even if no pulse arrives; a key
         // removed by Hold ends the wait with None.
         while (_states.TryGetValue(key, out VkWarmupState state) && state == VkWarmupState.Running && !_stopping)
            Monitor.Wait(_gate, 250);

         return _states.TryGetValue(key, out VkWarmupState result) ? result : VkWarmupState.None;
      }
   }

   // Marks a key as built outside the background; a key that is still being built in the background is left as it is.
   public void NoteBuilt(string key)
   {
      if (key == null)
         return;

      lock (_gate)
      {
         // A Running key is owned by a worker, which will overwrite the state itself when it
         // finishes.
         if (!_states.TryGetValue(key, out VkWarmupState state) || state != VkWarmupState.Running)
            _states[key] = VkWarmupState.Ready;
      }
   }

   /// <summary>
   /// Freeze the background: remove the queued jobs, wait for the running builds to complete and
   /// accept no new ones until Release(). Returns false if the running builds did not end within the timeout.
   /// </summary>
   public bool Hold(int timeoutMs)
   {
      Stopwatch clock = Stopwatch.StartNew();
      int dropped = 0;
      bool done;

      ScenePipelineWarmupProgress? notify = null;

      lock (_gate)
      {
         _holds++;

         while (_queue.Count > 0)
         {
            // Removing the states, rather than marking them Failed, lets a later Request after
            // Release enqueue the key again.
            _states.Remove(_queue.Dequeue().Key);
            dropped++;
         }

         if (dropped > 0)
         {
            // Dropped jobs never complete, so they leave the packet total; otherwise `_batchDone`
            // could never reach `_batchTotal`.
            _batchTotal = Math.Max(0, _batchTotal - dropped);

            // Nothing is being built — the packet is closed right now.
            if (_building == 0)
            {
               notify = new ScenePipelineWarmupProgress(_batchDone, _batchTotal, true, _batchClock.ElapsedMilliseconds);
               _batchDone = 0;
               _batchTotal = 0;
            }
         }

         Monitor.PulseAll(_gate);

         while (_building > 0)
         {
            // A negative timeout waits without limit in 250 ms slices; otherwise each slice is the
            // remaining time, capped at 250 ms.
            int slice = timeoutMs < 0 ? 250 : (int)Math.Min(250, timeoutMs - clock.ElapsedMilliseconds);

            if (slice <= 0)
               break;

            Monitor.Wait(_gate, slice);
         }

         // On timeout the hold stays in place even though false is returned; the caller still has
         // to call Release.
         done = _building == 0;
      }

      if (notify != null)
         ScenePipelineWarmupStatus.Raise(notify.Value);

      if (done)
         Logger.Info("PipelineWarmup: фоновая сборка приостановлена (снято из очереди {Dropped}, ожидание {Ms} мс)", dropped, clock.ElapsedMilliseconds);
      else
         Logger.Warn("PipelineWarmup: фоновая сборка приостановлена, но идущая сборка не закончилась за {Ms} мс", clock.ElapsedMilliseconds);

      return done;
   }

   public void Release()
   {
      lock (_gate)
      {
         // Holds nest: each Hold needs its own Release, and extra Releases do not push the count
         // below zero.
         if (_holds > 0)
            _holds--;

         Monitor.PulseAll(_gate);
      }
   }

   internal bool IsHeld
   {
      get
      {
         lock (_gate)
            return _holds > 0;
      }
   }

   /// <summary>
   /// Waits until every worker thread has left WorkerLoop, not just until builds end. Returns false
   /// on timeout while `_stopping` stays set, so no new jobs are accepted afterwards.
   /// </summary>
   public bool Shutdown(int timeoutMs)
   {
      Stopwatch clock = Stopwatch.StartNew();

      lock (_gate)
      {
         _stopping = true;

         // Jobs that have not started yet are marked as failed.
         while (_queue.Count > 0)
            _states[_queue.Dequeue().Key] = VkWarmupState.Failed;

         Monitor.PulseAll(_gate);

         // Workers see an empty queue and exit, decrementing `_workers` and pulsing the gate.
         while (_building > 0 || _workers > 0)
         {
            int slice = timeoutMs < 0 ? 250 : (int)Math.Min(250, timeoutMs - clock.ElapsedMilliseconds);

            if (slice <= 0)
               return false;

            Monitor.Wait(_gate, slice);
         }

         return true;
      }
   }

   /// <summary>
   /// One queued background build.
   /// </summary>
   private sealed class Job
   {
      public string Key;
      public string Title;
      public VkRenderPassRecipe Recipe;
      public Action<RenderPass> Build;
   }

   private void WorkerLoop()
   {
      while (true)
      {
         Job job;

         lock (_gate)
         {
            // The worker exits as soon as the queue is empty; Request starts a new one when
            // needed.
            if (_queue.Count == 0)
            {
               _workers--;
               Monitor.PulseAll(_gate);
               return;
            }

            job = _queue.Dequeue();
            _building++;
         }

         Stopwatch clock = Stopwatch.StartNew();
         bool built = RunJob(job);
         clock.Stop();

         // Outside the lock — snapshot: it's long and doesn't need a mutex.
         if (built)
            _ctx.SavePipelineCacheSnapshot();

         ScenePipelineWarmupProgress notify;

         lock (_gate)
         {
            _building--;
            // The state changes only after the snapshot is saved, so WaitFor returning Ready means
            // the cache snapshot already includes this pipeline.
            _states[job.Key] = built ? VkWarmupState.Ready : VkWarmupState.Failed;
            _batchDone++;

            // The packet ends only when nothing is queued or building; a worker that still has
            // queued jobs reports progress with finished = false.
            bool finished = _queue.Count == 0 && _building == 0;
            notify = new ScenePipelineWarmupProgress(_batchDone, _batchTotal, finished, _batchClock.ElapsedMilliseconds);

            // When the packet is finished, the counters start over for the next one.
            if (finished)
            {
               _batchDone = 0;
               _batchTotal = 0;
            }

            Monitor.PulseAll(_gate);
         }

         if (built)
            Logger.Info("PipelineWarmup: {Title} собран в фоне за {Ms} мс", job.Title, clock.ElapsedMilliseconds);

         ScenePipelineWarmupStatus.Raise(notify);
      }
   }

   /// <summary>
   /// Creates a temporary RenderPass from the recipe, registers its sample count and runs the build;
   /// the RenderPass is destroyed afterwards.
   /// </summary>
   private unsafe bool RunJob(Job job)
   {
      RenderPass renderPass = default;

      try
      {
         BeforeBuildForTests?.Invoke(job.Key);

         // Checked again here because Shutdown or device loss can happen between dequeue and
         // start.
         if (_stopping || _ctx.IsDeviceLost)
            return false;

         renderPass = job.Recipe.Create(_ctx);

         // Registered before the build callback so pipeline creation inside it can look up the
         // sample count of this RenderPass.
         _ctx.RegisterRenderPassSamples(renderPass, job.Recipe.Samples);

         job.Build(renderPass);
         return true;
      }
      catch (Exception exception)
      {
         Logger.Warn(exception, "PipelineWarmup: {Title} в фоне не собрался — будет собран в кадре", job.Title);
         return false;
      }
      finally
      {
         // Only the temporary RenderPass is destroyed here; the pipelines built with it live on.
         if (renderPass.Handle != 0uL)
         {
            _ctx.UnregisterRenderPassSamples(renderPass);
            _ctx.Api.DestroyRenderPass(_ctx.Device, renderPass, null);
         }
      }
   }
}
