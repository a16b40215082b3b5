using System;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

/// <summary>
/// Мгновенный снимок прогресса сборки сценных пайплайнов.
/// <paramref name="Done"/>/<paramref name="Total"/> — количество пайплайнов,
/// <paramref name="Finished"/> == true — сборка завершена, прогресс-индикатор
/// можно убрать.
/// </summary>
public readonly struct ScenePipelineWarmupProgress
{
	/// <summary>
	/// No check ties done to total or finished to done; consumers must not assume done never
	/// exceeds total.
	/// </summary>
	public ScenePipelineWarmupProgress(int done, int total, bool finished, long elapsedMs)
	{
		Done = done;
		Total = total;
		Finished = finished;
		ElapsedMs = elapsedMs;
	}

	public int Done { get; }
	public int Total { get; }
	public bool Finished { get; }
	public long ElapsedMs { get; }
}

/// <summary>
/// Статический канал событий хода фоновой сборки пайплайнов — чтобы слои
/// интерфейса могли показывать прогресс, пока сборка ещё идёт.
/// Подписчик обязан отписаться сам, имея ссылку на тот же делегат.
/// </summary>
public static class ScenePipelineWarmupStatus
{
	/// <summary>
	/// A static event holds strong references to subscribers, so a subscriber that never
	/// unsubscribes stays alive for the life of the process.
	/// </summary>
	public static event Action<ScenePipelineWarmupProgress> Changed;

	internal static void Raise(ScenePipelineWarmupProgress progress)
	{
		try
		{
			// One failing subscriber stops delivery to those after it in the invocation list, but
			// the exception is logged and never reaches the build.
			Changed?.Invoke(progress);
		}
		catch (Exception ex)
		{
			LogManager.GetCurrentClassLogger().Warn(ex, "PipelineWarmup: подписчик хода сборки упал");
		}
	}
}
