/*
 * Turns GLSL shader source into SPIR-V by rewriting it for Vulkan and then running
 * glslangValidator as a child process. Compile first calls RewriteSourceForVulkan, which hoists
 * const declarations, gathers loose non-opaque uniforms into one std140 block, gives each opaque
 * uniform its own set 0 binding and adds compatibility defines. The rewritten text, stage and
 * target profile are hashed into the cache key. That key is looked up in the per-instance memory
 * cache, then in the disk cache and a bundled read-only cache; only on a miss is the compiler
 * located and run on temp files. Compiler paths that crash go on a static, process-wide blacklist,
 * and the compile is retried with the next candidate.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Utils;
using NLog;

namespace ValdeZa.Vulkan.VkBackend
{
    /// <summary>
    /// Each instance keeps its own memory cache and counters, while the blacklist, the disk cache
    /// folders and the one-time log flags are static and shared by all instances.
    /// </summary>
    internal sealed class VkRuntimeShaderCompiler : IVkShaderCompiler
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Matches a single top-level uniform declaration ending in a semicolon, with optional
        /// layout and precision qualifiers, and captures the type and the name with at most one
        /// array suffix; an initializer is allowed but not captured. For example "layout(location =
        /// 2) uniform highp vec4 tint[4];" gives type "vec4" and name "tint[4]", while a block
        /// opener such as "uniform Foo {" does not match.
        /// </summary>
        private static readonly Regex TopLevelUniformRegex = new(
            @"^\s*(?:layout\s*\([^\)]*\)\s*)?uniform\s+(?:(?:lowp|mediump|highp)\s+)?(?<type>[A-Za-z_]\w*)\s+(?<name>[A-Za-z_]\w*(?:\s*\[[^\]]+\])?)\s*(?:=\s*[^;]+)?;\s*(?://.*)?$",
            RegexOptions.Compiled);
        /// <summary>
        /// Captures the numeric part of a #version directive, so "#version 330 core" yields 330.
        /// </summary>
        private static readonly Regex VersionRegex = new(
            @"^\s*#version\s+(?<value>\d+)",
            RegexOptions.Compiled);
        /// <summary>
        /// Detects a fragment output already declared as "out vec4", with or without a layout
        /// qualifier, so that no ls_FragColor output is added.
        /// </summary>
        private static readonly Regex FragmentOutputRegex = new(
            @"^\s*(?:layout\s*\([^\)]*\)\s*)?out\s+vec4\s+",
            RegexOptions.Compiled);
        /// <summary>
        /// Marks lines that begin with const; the rewrite also requires a trailing semicolon before
        /// it moves them.
        /// </summary>
        private static readonly Regex ConstDeclRegex = new(
            @"^\s*const\s+",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a uniform whose layout names a set of 1 or more, such as "layout(set = 2,
        /// binding = 0) uniform"; "set = 0" does not match because the first digit must be 1 to 9.
        /// </summary>
        private static readonly Regex ExplicitNonZeroSetRegex = new(
            @"^\s*layout\s*\([^\)]*\bset\s*=\s*(?:[1-9]\d*)\b[^\)]*\)\s*uniform\b",
            RegexOptions.Compiled);

        /// <summary>
        /// SPIR-V bytes keyed by the hash from BuildCacheKey, filled both by fresh compiles and by
        /// disk cache hits.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte[]> _cache = [];
        /// <summary>
        /// Compiler executables that exited with a crash code; because the set is static, a crashed
        /// path is skipped by every instance for the rest of the process, and paths are compared
        /// without regard to case.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> BlacklistedCompilers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Counters reported by GetStats; a hit from disk increments both _cacheHits and
        /// _diskCacheHits.
        /// </summary>
        private int _compileRequests;
        private int _cacheHits;
        private int _cacheMisses;
        private int _diskCacheHits;

        /// <summary>
        /// Returns the "shader_cache" folder beside the application only if it already exists;
        /// TryLoadFromDiskCache reads it as a fallback and nothing here writes to it. Any exception
        /// yields null.
        /// </summary>
        private static string? InitBundledCacheDir()
        {
            try
            {
                string candidate = Path.Combine(AppContext.BaseDirectory, "shader_cache");
                return Directory.Exists(candidate) ? candidate : null;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Points the disk cache at the given folder, creating it first, and turns off the bundled
        /// fallback so that lookups see only that folder. An exception from CreateDirectory
        /// propagates and leaves both fields unchanged.
        /// </summary>
        internal static void OverrideDiskCacheDir(string dir)
        {
            Directory.CreateDirectory(dir);
            DiskCacheDir = dir;
            BundledCacheDir = null;
        }

        /// <summary>
        /// Creates the application effects cache folder and returns it. On failure it logs and
        /// returns null, which makes GetDiskCachePath return null, so disk loads and saves are
        /// skipped.
        /// </summary>
        private static string? InitDiskCacheDir()
        {
            try
            {
                string appData = LsAppFolders.EffectsCache;
                Directory.CreateDirectory(appData);
                return appData;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to create shader disk cache directory, disk caching disabled");
            }
            return null;
        }

        /// <summary>
        /// Static initializers run in textual order, so Logger is already set when InitDiskCacheDir
        /// may need it for its warning.
        /// </summary>
        private static string? DiskCacheDir = InitDiskCacheDir();
        private static string? BundledCacheDir = InitBundledCacheDir();

        /// <summary>
        /// These four stages are the same four that GetStageArg maps, so Compile rejects any other
        /// stage before GetStageArg could throw.
        /// </summary>
        public bool SupportsStage(ShaderStageType stage)
        {
            return stage == ShaderStageType.VertexShader ||
                   stage == ShaderStageType.FragmentShader ||
                   stage == ShaderStageType.ComputeShader ||
                   stage == ShaderStageType.GeometryShader;
        }

        /// <summary>
        /// Expected failures come back as a result with Success false and an Error text rather than
        /// as exceptions: empty source, an unsupported stage, a missing compiler, a timeout, a
        /// nonzero exit, or any exception thrown inside the compile block. UboMembers and
        /// SamplerBindings are produced by the rewrite on every call, so cache hits carry them too.
        /// </summary>
        public VkShaderCompileResult Compile(
            string source,
            ShaderStageType stage,
            IReadOnlyList<string>? defines,
            string targetProfile,
            string debugName)
        {
            // Duration covers the whole call, including the rewrite and the cache lookups, not
            // only the compiler run.
            Stopwatch sw = Stopwatch.StartNew();
            _compileRequests++;

            // Whitespace-only source is rejected here as well.
            if (string.IsNullOrWhiteSpace(source))
            {
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = false,
                    Duration = sw.Elapsed,
                    Error = "Shader source is empty"
                };
            }

            if (!SupportsStage(stage))
            {
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = false,
                    Duration = sw.Elapsed,
                    Error = $"Shader stage '{stage}' is not supported by Vulkan runtime compiler"
                };
            }

            // The rewrite runs before the cache lookup because the key hashes the rewritten text,
            // so the defines and the added compatibility lines are part of the key.
            string rewritten = RewriteSourceForVulkan(source, stage, defines, out List<UboMemberInfo> uboMembers, out List<SamplerBindingInfo> samplerBindings);
            string cacheKey = BuildCacheKey(rewritten, stage, targetProfile);

            if (_cache.TryGetValue(cacheKey, out byte[]? cached))
            {
                _cacheHits++;
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = true,
                    CacheHit = true,
                    Duration = sw.Elapsed,
                    Spirv = cached,
                    UboMembers = uboMembers,
                    SamplerBindings = samplerBindings
                };
            }

            // TryLoadFromDiskCache checks the user cache folder and then the bundled folder; a hit
            // is stored in the memory cache, so the next call with this key skips file access.
            byte[]? diskCached = TryLoadFromDiskCache(cacheKey);
            if (diskCached != null)
            {
                _cache[cacheKey] = diskCached;
                _cacheHits++;
                _diskCacheHits++;
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = true,
                    CacheHit = true,
                    Duration = sw.Elapsed,
                    Spirv = diskCached,
                    UboMembers = uboMembers,
                    SamplerBindings = samplerBindings
                };
            }

            // Reached only when neither cache has the key; a compile that then fails still counts
            // as a miss.
            _cacheMisses++;

            // The path is resolved on every miss so that a compiler blacklisted by an earlier
            // crash is passed over.
            string? compilerPath = ResolveCompilerPath();
            if (compilerPath == null)
            {
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = false,
                    Duration = sw.Elapsed,
                    Error = "glslangValidator is not available. Set VK_GLSLANG_VALIDATOR_PATH or add it to PATH."
                };
            }

            // A fresh GUID name per compile keeps parallel compiles from sharing temp files. The
            // extension matches the stage name passed with -S, and the output uses the same path
            // with ".spv".
            string inFile = Path.Combine(Path.GetTempPath(), $"ls_vk_{Guid.NewGuid():N}{GetStageExtension(stage)}");
            string outFile = Path.ChangeExtension(inFile, ".spv");

            try
            {
                // Written without a byte-order mark, so the file starts directly with the shader
                // text.
                File.WriteAllText(inFile, rewritten, new UTF8Encoding(false));

                var psi = new ProcessStartInfo
                {
                    FileName = compilerPath,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // -V asks for Vulkan SPIR-V, --target-env takes targetProfile as given, and the
                // two auto-map options let glslang assign the locations and bindings that the
                // source leaves unset. ArgumentList quotes each item, so paths containing spaces
                // stay single arguments.
                foreach (string arg in new[] { "-V", "--target-env", targetProfile, "--auto-map-locations", "--auto-map-bindings", "-S", GetStageArg(stage), "-o", outFile, inFile })
                    psi.ArgumentList.Add(arg);

                Logger.Debug(
                    "VkRuntimeShaderCompiler: compiling [{Name}] stage={Stage} compiler=\"{Path}\"",
                    debugName,
                    stage,
                    compilerPath);

                using Process process = Process.Start(psi)!;
                if (process == null)
                {
                    sw.Stop();
                    return new VkShaderCompileResult
                    {
                        Success = false,
                        Duration = sw.Elapsed,
                        Error = "Failed to start glslangValidator process"
                    };
                }

                // Standard error is read in the background while standard output is read to its
                // end, so a full error pipe cannot stall the compiler while this thread waits on
                // output.
                Task<string> stdErrTask = process.StandardError.ReadToEndAsync();
                string stdOut = process.StandardOutput.ReadToEnd();
                const int CompilerTimeoutMs = 30_000;
                // Waits up to 30 seconds once stdout has closed; on timeout the process is killed
                // and the error result names the limit.
                bool exited = process.WaitForExit(CompilerTimeoutMs);
                if (!exited)
                {
                    try { process.Kill(); } catch { }
                    sw.Stop();
                    return new VkShaderCompileResult
                    {
                        Success = false,
                        Duration = sw.Elapsed,
                        Error = $"[{debugName}] glslangValidator timed out after {CompilerTimeoutMs}ms"
                    };
                }
                // Collected only after the process has exited.
                string stdErr = stdErrTask.GetAwaiter().GetResult();

                // A zero exit code with no output file also counts as a failure.
                if (process.ExitCode != 0 || !File.Exists(outFile))
                {
                    sw.Stop();
                    Logger.Error(
                        "VkRuntimeShaderCompiler: [{Name}] exitCode={ExitCode} (0x{ExitCodeHex:X8}) duration={Duration}ms compiler=\"{Path}\" stderr=\"{StdErr}\" stdout=\"{StdOut}\"",
                        debugName,
                        process.ExitCode,
                        (uint)process.ExitCode,
                        sw.ElapsedMilliseconds,
                        compilerPath,
                        stdErr,
                        stdOut);
                    // The first crash from a given path adds it to the blacklist and recurses.
                    // ResolveCompilerPath then skips that path, so each retry uses a different
                    // candidate, and the recursion stops once no new crashing path is left to add.
                    // The retry counts as another request in the stats, and this call's finally
                    // block still deletes its own temp files.
                    if (IsWindowsCrashExitCode(process.ExitCode) && BlacklistedCompilers.TryAdd(compilerPath, true))
                    {
                        Logger.Warn(
                            "VkRuntimeShaderCompiler: blacklisting crashed compiler \"{Path}\" (exitCode=0x{Code:X8}), retrying with next candidate",
                            compilerPath,
                            (uint)process.ExitCode);
                        return Compile(source, stage, defines, targetProfile, debugName);
                    }
                    // Non-crash failures, and crashes from a path that is already blacklisted, end
                    // here; Error joins stderr and stdout and trims both ends.
                    return new VkShaderCompileResult
                    {
                        Success = false,
                        Duration = sw.Elapsed,
                        Error = ($"[{debugName}] exitCode={process.ExitCode} {stdErr}{Environment.NewLine}{stdOut}").Trim()
                    };
                }

                // The bytes are stored in memory before the disk save, and the success result does
                // not depend on whether CacheFileWriter reports the write as done.
                byte[] spirv = File.ReadAllBytes(outFile);
                _cache[cacheKey] = spirv;
                TrySaveToDiskCache(cacheKey, spirv);
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = true,
                    CacheHit = false,
                    Duration = sw.Elapsed,
                    Spirv = spirv,
                    UboMembers = uboMembers,
                    SamplerBindings = samplerBindings
                };
            }
            catch (Exception ex)
            {
                sw.Stop();
                return new VkShaderCompileResult
                {
                    Success = false,
                    Duration = sw.Elapsed,
                    Error = $"[{debugName}] {ex.Message}"
                };
            }
            finally
            {
                // Both temp files are removed on every path out of the try, including the retry
                // and the timeout; TryDelete ignores files that are missing or cannot be deleted.
                TryDelete(inFile);
                TryDelete(outFile);
            }
        }

        /// <summary>
        /// Returns a snapshot of the four counters at the time of the call.
        /// </summary>
        public VkShaderCompilerStats GetStats()
        {
            return new VkShaderCompilerStats
            {
                CacheHits = _cacheHits,
                CacheMisses = _cacheMisses,
                CompileRequests = _compileRequests,
                DiskCacheHits = _diskCacheHits
            };
        }

        /// <summary>
        /// Hashes "profile|stage|source" as UTF-8 with SHA-256 and returns 64 upper-case hex
        /// characters, which also serve as the .spv file name in both disk caches. A different
        /// profile or stage gives a different key even for identical text.
        /// </summary>
        private static string BuildCacheKey(string source, ShaderStageType stage, string targetProfile)
        {
            byte[] bytes = Encoding.UTF8.GetBytes($"{targetProfile}|{stage}|{source}");
            byte[] hash = SHA256.HashData(bytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Convenience overload for callers that need only the rewritten text.
        /// </summary>
        internal static string RewriteSourceForVulkan(
            string source,
            ShaderStageType stage,
            IReadOnlyList<string>? defines)
        {
            return RewriteSourceForVulkan(source, stage, defines,
                out _, out _);
        }

        /// <summary>
        /// Works line by line after turning CRLF into LF, and handles only lines at brace depth
        /// zero. Const declarations are moved out; lines with an explicit non-zero set or an
        /// acceleration structure are kept as they are; non-opaque uniforms become members of the
        /// LegacyUniforms block; opaque uniforms are rewritten with consecutive bindings from 0.
        /// Afterwards a #version of at least 450 is ensured, and the compatibility lines, the
        /// hoisted consts and the block are inserted in that order after the header.
        /// </summary>
        internal static string RewriteSourceForVulkan(
            string source,
            ShaderStageType stage,
            IReadOnlyList<string>? defines,
            out List<UboMemberInfo> uboMembers,
            out List<SamplerBindingInfo> samplerBindings)
        {
            uboMembers = [];
            samplerBindings = [];

            // Plain text replacement applied anywhere in the source, comments included.
            // sampler2DRect becomes sampler2D, and parameters or arguments named sampler are
            // renamed samp, because sampler is a type keyword in Vulkan GLSL.
            source = source.Replace("sampler2DRect", "sampler2D");
            source = source.Replace("sampler2D sampler,", "sampler2D samp,")
                           .Replace("sampler2D sampler)", "sampler2D samp)")
                           .Replace("(sampler,", "(samp,")
                           .Replace("(sampler, ", "(samp, ");

            string[] lines = source.Replace("\r\n", "\n").Split('\n');
            var uniforms = new List<string>();
            var constDecls = new List<string>();
            var rewritten = new List<string>(lines.Length);

            // blockDepth tracks braces on the lines that are kept, so declarations inside
            // functions or blocks are left alone.
            int blockDepth = 0;
            // This is an index into the output list, not into the source, because hoisted and
            // rewritten lines change positions.
            int originalVersionLineIndex = -1;
            bool fragmentOutputAlreadyDeclared = false;
            bool fragmentDefineMapsGlFragColor = false;
            // Next descriptor binding for opaque uniforms, and arrays also take a single value.
            // For example, "uniform sampler2D a[4]; uniform sampler2D b;" gives a binding 0 with
            // count 4 and b binding 1.
            int binding = 0;
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                // Only the first #version line is recorded.
                if (originalVersionLineIndex < 0 && VersionRegex.IsMatch(line))
                    originalVersionLineIndex = rewritten.Count;

                // Both flags look only at top-level lines of a fragment shader. They decide
                // whether BuildVulkanCompatibilityLines adds an output and a gl_FragColor define.
                if (stage == ShaderStageType.FragmentShader && blockDepth == 0)
                {
                    string trimmed = line.TrimStart();
                    if (FragmentOutputRegex.IsMatch(trimmed))
                        fragmentOutputAlreadyDeclared = true;
                    if (trimmed.StartsWith("#define", StringComparison.Ordinal) &&
                        trimmed.Contains("gl_FragColor", StringComparison.Ordinal))
                        fragmentDefineMapsGlFragColor = true;
                }

                if (blockDepth == 0)
                {
                    // Text after // is ignored for matching, but the original line, comment
                    // included, is what gets kept or hoisted.
                    string stripped = StripInlineComment(line);

                    // Only single-line const declarations ending in ";" are hoisted, and they keep
                    // their order; multi-line ones stay where they are.
                    if (ConstDeclRegex.IsMatch(stripped) && stripped.TrimEnd().EndsWith(";", StringComparison.Ordinal))
                    {
                        constDecls.Add(line);
                        continue;
                    }

                    // Checked before the uniform regex, so such a declaration keeps its own layout
                    // instead of receiving set 0 and a counter binding.
                    if (ExplicitNonZeroSetRegex.Match(stripped).Success)
                    {
                        rewritten.Add(line);
                        continue;
                    }

                    Match uniformMatch = TopLevelUniformRegex.Match(stripped);
                    if (uniformMatch.Success)
                    {
                        string type = uniformMatch.Groups["type"].Value;
                        string name = uniformMatch.Groups["name"].Value.Trim();

                        // Acceleration structures keep their original line and take no binding
                        // from the counter.
                        if (string.Equals(type, "accelerationStructureEXT", StringComparison.Ordinal))
                        {
                            rewritten.Add(line);
                            continue;
                        }

                        // Non-opaque types such as float, vec4 or mat4 go into the block text as
                        // written, including unresolved const sizes. This works because the
                        // hoisted consts are placed above the block.
                        if (!IsOpaqueType(type))
                        {
                            uniforms.Add($"    {type} {name};");

                            // For reflection, the size is resolved from earlier const ints. With
                            // "const int N = 4;" above it, "lights[N]" gives member name "lights"
                            // and ArraySize 4. A size that is not a positive integer after
                            // resolution leaves ArraySize 0 and keeps the bracket text in the
                            // name.
                            string resolvedName = ResolveArraySizeInName(name, constDecls);
                            string memberName = resolvedName;
                            int arraySizeVal = 0;
                            int bracketOpen = resolvedName.IndexOf('[');
                            if (bracketOpen >= 0)
                            {
                                int bracketClose = resolvedName.IndexOf(']', bracketOpen);
                                if (bracketClose > bracketOpen + 1 &&
                                    int.TryParse(resolvedName[(bracketOpen + 1)..bracketClose], out int parsed) && parsed > 0)
                                {
                                    arraySizeVal = parsed;
                                    memberName = resolvedName[..bracketOpen].TrimEnd();
                                }
                            }

                            uboMembers.Add(new UboMemberInfo
                            {
                                Name = memberName,
                                GlslType = type,
                                ArraySize = arraySizeVal
                            });
                            continue;
                        }

                        // For opaque uniforms, descriptorCount comes from a literal size or from a
                        // const int, and falls back to 1 when neither parses; "tex[MAX]" with no
                        // matching const gives count 1. The recorded name keeps its brackets,
                        // unlike UBO members.
                        int descriptorBinding = binding++;
                        int descriptorCount = 1;
                        int bracketStart = name.IndexOf('[');
                        if (bracketStart >= 0)
                        {
                            int bracketEnd = name.IndexOf(']', bracketStart);
                            if (bracketEnd > bracketStart + 1)
                            {
                                string raw = name[(bracketStart + 1)..bracketEnd];
                                if (!int.TryParse(raw, out descriptorCount))
                                {
                                    int? resolved = ResolveConstInt(constDecls, raw);
                                    descriptorCount = resolved ?? 1;
                                }
                            }
                        }

                        samplerBindings.Add(new SamplerBindingInfo
                        {
                            Name = name,
                            Binding = descriptorBinding,
                            DescriptorCount = descriptorCount
                        });

                        // The rewritten declaration drops any original layout qualifier, precision
                        // qualifier, initializer and trailing comment, keeping only the type and
                        // the name.
                        rewritten.Add($"layout(set = 0, binding = {descriptorBinding}) uniform {type} {name};");
                        continue;
                    }
                }

                // Only lines that fall through to here affect the depth; hoisted and rewritten
                // uniform lines are not counted.
                rewritten.Add(line);
                blockDepth += CountChar(line, '{');
                blockDepth -= CountChar(line, '}');
            }

            // Runs before the insert point is found, so the search below sees the final #version
            // line.
            EnsureVulkanVersionDirective(rewritten, originalVersionLineIndex);

            // Walks past #version, #extension and blank lines, and also past // comment lines that
            // come before the #version line, so #version stays first and #extension lines precede
            // the inserted code. For example, ["// note", "#version 450", "#extension X :
            // require", "", "void main(){}"] gives insertIndex 4.
            int insertIndex = 0;
            bool sawVersion = false;
            while (insertIndex < rewritten.Count)
            {
                string trimmed = rewritten[insertIndex].TrimStart();
                if (trimmed.StartsWith("#version", StringComparison.Ordinal))
                {
                    sawVersion = true;
                    insertIndex++;
                    continue;
                }

                if (trimmed.StartsWith("#extension", StringComparison.Ordinal) || trimmed.Length == 0)
                {
                    insertIndex++;
                    continue;
                }

                if (!sawVersion && trimmed.StartsWith("//", StringComparison.Ordinal))
                {
                    insertIndex++;
                    continue;
                }

                break;
            }

            // Compatibility lines go first, then the consts, then the block, because array sizes
            // in the block may use const names.
            List<string> compatibilityLines = BuildVulkanCompatibilityLines(stage, defines,
                fragmentOutputAlreadyDeclared, fragmentDefineMapsGlFragColor);
            if (compatibilityLines.Count > 0)
            {
                rewritten.InsertRange(insertIndex, compatibilityLines);
                insertIndex += compatibilityLines.Count;
            }

            if (constDecls.Count > 0)
            {
                rewritten.InsertRange(insertIndex, constDecls);
                insertIndex += constDecls.Count;
                rewritten.Insert(insertIndex, string.Empty);
                insertIndex++;
            }

            // With no loose uniforms no block is added, so binding 15 is not declared.
            if (uniforms.Count == 0)
                return string.Join("\n", rewritten);

            // The block always uses set 0, binding 15 and std140 layout, and its members follow
            // the source order of the uniforms.
            var uniformBlock = new List<string>
            {
                "layout(set = 0, binding = 15, std140) uniform LegacyUniforms",
                "{"
            };
            uniformBlock.AddRange(uniforms);
            uniformBlock.Add("};");
            uniformBlock.Add(string.Empty);

            rewritten.InsertRange(insertIndex, uniformBlock);
            return string.Join("\n", rewritten);
        }

        /// <summary>
        /// Builds the lines inserted after the header. First comes VULKAN_BACKEND, then each caller
        /// define as "#define " plus its trimmed text ("FOO 1" becomes "#define FOO 1", blanks
        /// skipped). Vertex shaders get aliases from gl_VertexID and gl_InstanceID to their Vulkan
        /// names. Fragment shaders without an out vec4 get a location 0 output, with a gl_FragColor
        /// alias unless a #define already mentions gl_FragColor.
        /// </summary>
        private static List<string> BuildVulkanCompatibilityLines(
            ShaderStageType stage,
            IReadOnlyList<string>? defines,
            bool hasFragmentOutput,
            bool hasFragColorDefine)
        {
            var lines = new List<string>();

            lines.Add("#define VULKAN_BACKEND 1");
            lines.Add(string.Empty);

            if (defines != null)
            {
                foreach (string define in defines)
                {
                    if (string.IsNullOrWhiteSpace(define))
                        continue;

                    lines.Add("#define " + define.Trim());
                }

                if (lines.Count > 0)
                    lines.Add(string.Empty);
            }

            if (stage == ShaderStageType.VertexShader)
            {
                lines.Add("#ifndef gl_VertexID");
                lines.Add("#define gl_VertexID gl_VertexIndex");
                lines.Add("#endif");
                lines.Add("#ifndef gl_InstanceID");
                lines.Add("#define gl_InstanceID gl_InstanceIndex");
                lines.Add("#endif");
                lines.Add(string.Empty);
            }

            if (stage == ShaderStageType.FragmentShader && !hasFragmentOutput)
            {
                lines.Add("layout(location = 0) out vec4 ls_FragColor;");

                if (!hasFragColorDefine)
                {
                    lines.Add("#ifndef gl_FragColor");
                    lines.Add("#define gl_FragColor ls_FragColor");
                    lines.Add("#endif");
                }

                lines.Add(string.Empty);
            }

            return lines;
        }

        /// <summary>
        /// Cuts the line at the first "//"; a line without one is returned unchanged.
        /// </summary>
        private static string StripInlineComment(string line)
        {
            int idx = line.IndexOf("//", StringComparison.Ordinal);
            if (idx < 0)
                return line;

            return line[..idx];
        }

        /// <summary>
        /// When no version was found, inserts "#version 450" and a blank line at the top. Otherwise
        /// it replaces a recorded version below 450 or one that fails to parse. "#version 460" is
        /// kept, while "#version 330 core" becomes "#version 450", dropping the profile word.
        /// </summary>
        private static void EnsureVulkanVersionDirective(List<string> lines, int originalVersionLineIndex)
        {
            if (originalVersionLineIndex < 0)
            {
                lines.Insert(0, "#version 450");
                lines.Insert(1, string.Empty);
                return;
            }

            Match match = VersionRegex.Match(lines[originalVersionLineIndex]);
            if (!match.Success)
            {
                lines[originalVersionLineIndex] = "#version 450";
                return;
            }

            if (!int.TryParse(match.Groups["value"].Value, out int version) || version < 450)
                lines[originalVersionLineIndex] = "#version 450";
        }

        /// <summary>
        /// Types treated as opaque get their own descriptor bindings instead of block membership;
        /// the prefix tests cover every type name starting with sampler, image or subpassInput.
        /// </summary>
        private static bool IsOpaqueType(string type)
        {
            return type.StartsWith("sampler", StringComparison.Ordinal) ||
                   type.StartsWith("image", StringComparison.Ordinal) ||
                   type.StartsWith("subpassInput", StringComparison.Ordinal) ||
                   string.Equals(type, "atomic_uint", StringComparison.Ordinal);
        }

        /// <summary>
        /// Scans the hoisted declarations in source order for "const int NAME = literal;" and
        /// returns the first one whose name matches and whose value parses. So "const int COUNT =
        /// 8;" resolves COUNT to 8, while an expression such as "2 * 4" yields null. The slice from
        /// 10 skips the ten characters of "const int ".
        /// </summary>
        private static int? ResolveConstInt(List<string> constDecls, string constName)
        {
            foreach (string decl in constDecls)
            {
                string trimmed = decl.Trim();
                if (!trimmed.StartsWith("const int ", StringComparison.Ordinal))
                    continue;

                int eqIdx = trimmed.IndexOf('=');
                if (eqIdx < 0)
                    continue;

                string name = trimmed[10..eqIdx].Trim();
                if (!string.Equals(name, constName, StringComparison.Ordinal))
                    continue;

                string valueStr = trimmed[(eqIdx + 1)..].Trim().TrimEnd(';').Trim();
                if (int.TryParse(valueStr, out int val))
                    return val;
            }

            return null;
        }

        /// <summary>
        /// Replaces a const name inside the brackets with its number and leaves literal sizes,
        /// empty brackets and unknown names untouched. "w[N]" with N = 3 becomes "w[3]", and
        /// anything after the closing bracket is dropped in that case.
        /// </summary>
        private static string ResolveArraySizeInName(string name, List<string> constDecls)
        {
            int openBracket = name.IndexOf('[');
            if (openBracket < 0)
                return name;

            int closeBracket = name.IndexOf(']', openBracket);
            if (closeBracket <= openBracket + 1)
                return name;

            string sizeExpr = name[(openBracket + 1)..closeBracket];

            if (int.TryParse(sizeExpr, out _))
                return name;

            int? resolved = ResolveConstInt(constDecls, sizeExpr);
            if (resolved.HasValue)
                return $"{name[..openBracket]}[{resolved.Value}]";

            return name;
        }

        private static int CountChar(string value, char ch)
        {
            int count = 0;
            foreach (char c in value)
            {
                if (c == ch)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Searches in a fixed order and returns the first hit that is not blacklisted. The order
        /// is: VK_GLSLANG_VALIDATOR_PATH if it names an existing file; the application base,
        /// process and main module folders, each with Vulkan and vulkan subfolders; the Bin, bin
        /// and root folders of VULKAN_SDK; then every PATH entry. Null means nothing usable was
        /// found.
        /// </summary>
        private static string? ResolveCompilerPath()
        {
            string? envPath = Environment.GetEnvironmentVariable("VK_GLSLANG_VALIDATOR_PATH");
            if (!string.IsNullOrWhiteSpace(envPath) && File.Exists(envPath) && !BlacklistedCompilers.ContainsKey(envPath))
                return envPath;

            var candidateFolders = new List<string>();

            string? appBase = AppContext.BaseDirectory;
            if (!string.IsNullOrWhiteSpace(appBase))
            {
                candidateFolders.Add(appBase);
                candidateFolders.Add(Path.Combine(appBase, "Vulkan"));
                candidateFolders.Add(Path.Combine(appBase, "vulkan"));
            }

            // Any exception from the process and module lookups just leaves their folders out of
            // the search.
            try
            {
                string? processPath = Environment.ProcessPath;
                if (!string.IsNullOrWhiteSpace(processPath))
                {
                    string? processDir = Path.GetDirectoryName(processPath);
                    if (!string.IsNullOrWhiteSpace(processDir))
                    {
                        candidateFolders.Add(processDir);
                        candidateFolders.Add(Path.Combine(processDir, "Vulkan"));
                        candidateFolders.Add(Path.Combine(processDir, "vulkan"));
                    }
                }
            }
            catch
            {
            }

            try
            {
                string? mainModulePath = Process.GetCurrentProcess().MainModule?.FileName;
                if (!string.IsNullOrWhiteSpace(mainModulePath))
                {
                    string? moduleDir = Path.GetDirectoryName(mainModulePath);
                    if (!string.IsNullOrWhiteSpace(moduleDir))
                    {
                        candidateFolders.Add(moduleDir);
                        candidateFolders.Add(Path.Combine(moduleDir, "Vulkan"));
                        candidateFolders.Add(Path.Combine(moduleDir, "vulkan"));
                    }
                }
            }
            catch
            {
            }

            foreach (string candidate in candidateFolders)
            {
                if (string.IsNullOrWhiteSpace(candidate) || !Directory.Exists(candidate))
                    continue;

                string? compilerPath = FindCompilerInFolder(candidate);
                if (compilerPath != null && !BlacklistedCompilers.ContainsKey(compilerPath))
                {
                    // Only hits in these folders log the resolved path, and only once per process.
                    LogCompilerResolved(compilerPath, candidateFolders);
                    return compilerPath;
                }
            }

            string? sdkPath = Environment.GetEnvironmentVariable("VULKAN_SDK");
            if (!string.IsNullOrWhiteSpace(sdkPath))
            {
                string[] sdkFolders =
                [
                    Path.Combine(sdkPath, "Bin"),
                    Path.Combine(sdkPath, "bin"),
                    sdkPath
                ];

                foreach (string folder in sdkFolders)
                {
                    if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
                        continue;

                    string? compilerPath = FindCompilerInFolder(folder);
                    if (compilerPath != null && !BlacklistedCompilers.ContainsKey(compilerPath))
                        return compilerPath;
                }
            }

            string? pathVariable = Environment.GetEnvironmentVariable("PATH");
            // An empty PATH ends the search with the not-found log.
            if (string.IsNullOrWhiteSpace(pathVariable))
            {
                LogCompilerNotFound(candidateFolders);
                return null;
            }

            string[] pathEntries = pathVariable.Split(Path.PathSeparator);
            foreach (string entry in pathEntries)
            {
                if (string.IsNullOrWhiteSpace(entry))
                    continue;

                string? compilerPath = FindCompilerInFolder(entry);
                if (compilerPath != null && !BlacklistedCompilers.ContainsKey(compilerPath))
                    return compilerPath;
            }

            LogCompilerNotFound(candidateFolders);
            return null;
        }

        /// <summary>
        /// The flag limits this Info message to the first resolution in the process.
        /// </summary>
        private static void LogCompilerResolved(string compilerPath, List<string> candidateFolders)
        {
            if (_loggedCompilerResolved)
                return;
            _loggedCompilerResolved = true;

            Logger.Info(
                "VkRuntimeShaderCompiler: resolved glslangValidator at \"{Path}\". AppContext.BaseDirectory=\"{AppBase}\", Environment.ProcessPath=\"{ProcessPath}\"",
                compilerPath,
                AppContext.BaseDirectory,
                Environment.ProcessPath);
        }

        /// <summary>
        /// Logs once per process. The list shows only the application, process and module folders,
        /// plus the blacklisted paths when there are any.
        /// </summary>
        private static void LogCompilerNotFound(List<string> candidateFolders)
        {
            if (_loggedCompilerNotFound)
                return;
            _loggedCompilerNotFound = true;

            string searchedFolders = string.Join(", ", candidateFolders);
            int blacklistCount = BlacklistedCompilers.Count;
            string? processPath = null;
            try { processPath = Environment.ProcessPath; } catch { }

            if (blacklistCount > 0)
            {
                string blacklisted = string.Join(", ", BlacklistedCompilers.Keys);
                Logger.Error(
                    "VkRuntimeShaderCompiler: glslangValidator not found. Searched: [{Searched}]. Blacklisted ({Count}): [{Blacklisted}]. AppContext.BaseDirectory=\"{AppBase}\", Environment.ProcessPath=\"{ProcessPath}\"",
                    searchedFolders,
                    blacklistCount,
                    blacklisted,
                    AppContext.BaseDirectory,
                    processPath);
            }
            else
            {
                Logger.Error(
                    "VkRuntimeShaderCompiler: glslangValidator not found in any search path. Searched: [{Searched}]. AppContext.BaseDirectory=\"{AppBase}\", Environment.ProcessPath=\"{ProcessPath}\". Set VK_GLSLANG_VALIDATOR_PATH or install Vulkan SDK.",
                    searchedFolders,
                    AppContext.BaseDirectory,
                    processPath);
            }
        }

        /// <summary>
        /// Static flags shared by all instances; once set, they stay set.
        /// </summary>
        private static bool _loggedCompilerNotFound;
        private static bool _loggedCompilerResolved;

        /// <summary>
        /// True when the unsigned exit code lies between 0xC0000000 and 0xCFFFFFFF, the error range
        /// of Windows NTSTATUS values. For example, -1073741819 is 0xC0000005 and counts, while 1
        /// does not.
        /// </summary>
        private static bool IsWindowsCrashExitCode(int exitCode)
        {
            uint code = unchecked((uint)exitCode);
            return code >= 0xC0000000u && code <= 0xCFFFFFFFu;
        }

        /// <summary>
        /// The name without an extension is tried first, then the name with ".exe".
        /// </summary>
        private static string? FindCompilerInFolder(string folder)
        {
            string candidateNoExt = Path.Combine(folder, "glslangValidator");
            if (File.Exists(candidateNoExt))
                return candidateNoExt;

            string candidateExe = Path.Combine(folder, "glslangValidator.exe");
            if (File.Exists(candidateExe))
                return candidateExe;

            return null;
        }

        /// <summary>
        /// This value is used both as the -S argument and as the temp file extension.
        /// </summary>
        private static string GetStageArg(ShaderStageType stage)
        {
            return stage switch
            {
                ShaderStageType.VertexShader => "vert",
                ShaderStageType.FragmentShader => "frag",
                ShaderStageType.ComputeShader => "comp",
                ShaderStageType.GeometryShader => "geom",
                _ => throw new NotSupportedException($"Unsupported shader stage: {stage}")
            };
        }

        private static string GetStageExtension(ShaderStageType stage)
        {
            return "." + GetStageArg(stage);
        }

        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null when the folder could not be created at startup.
        /// </summary>
        internal static string? GetDiskCacheDirectory() => DiskCacheDir;

        /// <summary>
        /// Files are named by the 64-character key plus ".spv".
        /// </summary>
        private static string? GetDiskCachePath(string cacheKey)
        {
            if (DiskCacheDir == null)
                return null;

            return Path.Combine(DiskCacheDir, $"{cacheKey}.spv");
        }

        /// <summary>
        /// The user cache is tried first, and a hit there is noted with CacheDeferredPurge. A miss
        /// or a read error falls through to the bundled folder, whose hits are not noted. When the
        /// user cache folder is unset, the bundled folder is not consulted either. Read errors are
        /// logged and treated as misses.
        /// </summary>
        private static byte[]? TryLoadFromDiskCache(string cacheKey)
        {
            string? path = GetDiskCachePath(cacheKey);
            if (path == null)
                return null;

            try
            {
                if (File.Exists(path))
                {
                    TorveRia.Common.Utils.CacheDeferredPurge.NoteUsed(path);
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to read shader disk cache: {Path}", path);
            }

            if (BundledCacheDir != null)
            {
                string bundledPath = Path.Combine(BundledCacheDir, $"{cacheKey}.spv");
                try
                {
                    if (File.Exists(bundledPath))
                        return File.ReadAllBytes(bundledPath);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, "Failed to read bundled shader cache: {Path}", bundledPath);
                }
            }

            return null;
        }

        /// <summary>
        /// Only the user cache is written. The file is noted as used only when CacheFileWriter
        /// reports success, and nothing happens when the folder is unset.
        /// </summary>
        private static void TrySaveToDiskCache(string cacheKey, byte[] spirv)
        {
            string? path = GetDiskCachePath(cacheKey);
            if (path == null)
                return;

            if (CacheFileWriter.WriteAllBytes(path, spirv))
                CacheDeferredPurge.NoteUsed(path);
        }
    }
}
