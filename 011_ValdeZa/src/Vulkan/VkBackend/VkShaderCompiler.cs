/*
 * Plain value types describing shader compilation: uniform-block members, sampler bindings, a
 * compile result with SPIR-V bytes or an error, and cache counters. A default instance of any of
 * them holds null references and zero numbers.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using NLog;

namespace ValdeZa.Vulkan.VkBackend;

internal readonly struct UboMemberInfo
{
    public string Name { get; init; }
    public string GlslType { get; init; }
    /// <summary>
    /// Zero or less presumably marks a non-array member, but no code here checks it.
    /// </summary>
    public int ArraySize { get; init; }
}

internal readonly struct SamplerBindingInfo
{
    public string Name { get; init; }
    public int Binding { get; init; }
    /// <summary>
    /// How many descriptors the binding holds; an array of samplers needs more than one.
    /// </summary>
    public int DescriptorCount { get; init; }
}

/// <summary>
/// CacheHit and Duration describe how the result was produced. Spirv, Error and the lists are null
/// in a default instance, so check Success before reading them.
/// </summary>
internal readonly struct VkShaderCompileResult
{
    public bool Success { get; init; }
    public bool CacheHit { get; init; }
    public System.TimeSpan Duration { get; init; }
    public byte[] Spirv { get; init; }
    public string Error { get; init; }
    public IReadOnlyList<UboMemberInfo> UboMembers { get; init; }
    public IReadOnlyList<SamplerBindingInfo> SamplerBindings { get; init; }
}

internal readonly struct VkShaderCompilerStats
{
    public int CacheHits { get; init; }
    public int CacheMisses { get; init; }
    public int CompileRequests { get; init; }
    public int DiskCacheHits { get; init; }
    /// <summary>
    /// Hits divided by requests, or 0 when there were no requests. For example, 30 of 40 gives
    /// 0.75. DiskCacheHits is not part of this ratio.
    /// </summary>
    public float CacheHitRatio => CompileRequests != 0 ? (float)CacheHits / CompileRequests : 0f;
}
