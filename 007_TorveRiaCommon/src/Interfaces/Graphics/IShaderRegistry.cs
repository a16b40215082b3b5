using System;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Named shader programs; backend creates pipelines for Init().</summary>
public interface IShaderRegistry : IDisposable
{
  /// <summary>
  /// Returns null for an unknown name. Use this when a missing shader is allowed, and the indexer
  /// when it must exist.
  /// </summary>
  IShaderProgram? Get(string name);
  /// <summary>Indexer kept for the stable surface (frameworks call
  /// <c>registry["OutputQuadVkFinal"]</c>); throws on an unknown name.</summary>
  IShaderProgram this[string name]
    => Get(name) ?? throw new ArgumentException($"Shader '{name}' not found in registry.");
  /// <summary>
  /// Expected to run before Get or the indexer can find pipeline-backed programs. The progress
  /// overload falls back to this when not overridden.
  /// </summary>
  void Init();

  /// <summary>Progress-reporting init (startup splash). OPTIONAL — a backend
  /// may keep this default (plain <see cref="Init()"/>) when its boot is too
  /// quick to warrant per-step reports; the Vulkan registry overrides it.</summary>
  void Init(Action<string>? onProgress) => Init();

  /// <summary>Persistent directory for backend caches (Vulkan:
  /// shader-disk-cache + pipeline-cache); null when the backend keeps none
  /// or no canon base path was given. The main assembly's cache axis
  /// enumerates these into its clear list (the old hardcoded acceleration-disk
  /// clear list only saw GL's blob dirs).</summary>
  string? GetDiskCacheDirectory() => null;
}
