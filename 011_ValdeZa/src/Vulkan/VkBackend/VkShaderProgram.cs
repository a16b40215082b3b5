/*
 * Wraps a Vulkan shader program. It compiles per-stage source through the injected compiler into
 * shader modules, and it keeps uniform values, name-to-location maps and uniform-block bindings on
 * the CPU side so other code can read them later. Both source constructors and CreateCompute go
 * through TryHotReload. That method builds a complete new module set before it destroys and
 * replaces the old one, so a failed compile leaves the earlier modules in place. Use and
 * Deactivate track the active program for each thread. After Dispose, the Set*, Get*Location, Use,
 * BindUniformBlock and TryHotReload methods throw ObjectDisposedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using NLog;
using OpenTK.Mathematics;
using SpaceWizards.SharpFont;
using Silk.NET.Vulkan;

namespace ValdeZa.Vulkan.VkBackend
{
    public sealed class VkShaderProgram : IShaderProgram
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private readonly VkContext _context;
        private readonly IVkShaderCompiler _compiler;
        private readonly string _name;

        /// <summary>
        /// Holds the latest value for each uniform name, and the last write wins. Values are stored
        /// boxed as whatever type the Set* call passed, so readers must ask TryGetUniform for that
        /// same type.
        /// </summary>
        private readonly Dictionary<string, object> _uniforms = new Dictionary<string, object>();
        /// <summary>
        /// Uniform locations are handed out in the order names are first requested, starting at 0
        /// from _nextLocation. A repeated name gets its earlier number back.
        /// </summary>
        private readonly Dictionary<string, int> _locationMap = new Dictionary<string, int>();
        /// <summary>
        /// Attribute locations use their own counter, _nextAttribLocation, so an attribute and a
        /// uniform can be given the same number.
        /// </summary>
        private readonly Dictionary<string, int> _attribLocationMap = new Dictionary<string, int>();
        /// <summary>
        /// Filled only by BindUniformBlock, and nothing here checks the names against the compiled
        /// shader.
        /// </summary>
        private readonly Dictionary<string, int> _uniformBlockBindings = new Dictionary<string, int>();
        /// <summary>
        /// Holds one module per stage. It is empty before the first successful compile and after
        /// Dispose, and IsCompiled is derived from its count.
        /// </summary>
        private readonly Dictionary<ShaderStageType, ShaderModule> _shaderModules = new Dictionary<ShaderStageType, ShaderModule>();

        private int _nextLocation;
        private int _nextAttribLocation;
        private bool _disposed;

        // Instance-unique id. Every `new VkShaderProgram(...)` bumps the counter
        // via Interlocked, so a disposed program's id is never reused for a
        // freshly created program.
        private static long _nextInstanceId;
        internal long InstanceId { get; } = System.Threading.Interlocked.Increment(ref _nextInstanceId);

        // Tracks the most recently bound shader program for the calling thread.
        // Written from Use(), Deactivate() and Dispose() only.
        [ThreadStatic]
        private static VkShaderProgram _currentActive;

        public string Name => _name;
        internal bool IsDisposed => _disposed;
        internal bool IsCompiled => _shaderModules.Count > 0;
        internal IReadOnlyDictionary<string, object> UniformCache => _uniforms;
        internal IReadOnlyDictionary<string, int> UniformBlockBindings => _uniformBlockBindings;
        internal bool IsActive { get; private set; }
        internal static VkShaderProgram CurrentActive => _currentActive;

        /// <summary>
        /// UBO member layout reported by the shader compiler for the fragment
        /// or compute stage. Null when the compiler reported none.
        /// </summary>
        internal IReadOnlyList<UboMemberInfo> UboMembers { get; private set; }

        /// <summary>
        /// Combined-image-sampler binding metadata reported by the shader
        /// compiler for the fragment or compute stage. Null when the compiler
        /// reported none.
        /// </summary>
        internal IReadOnlyList<SamplerBindingInfo> SamplerBindings { get; private set; }

        internal VkContext Context => _context;

        /// <summary>
        /// If the stage has no module, TryGetValue leaves the out value at default, so the caller
        /// gets a ShaderModule whose handle is 0.
        /// </summary>
        internal ShaderModule GetModule(ShaderStageType stage)
        {
            _shaderModules.TryGetValue(stage, out var module);
            return module;
        }

        internal IReadOnlyDictionary<ShaderStageType, ShaderModule> ShaderModules
            => _shaderModules;

        /// <summary>
        /// This constructor compiles nothing, so the program has no modules until TryHotReload
        /// succeeds. A null name is logged with a stack trace and replaced by a random one.
        /// </summary>
        internal VkShaderProgram(VkContext context, IVkShaderCompiler compiler, string name = null)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _compiler = compiler ?? throw new ArgumentNullException(nameof(compiler));
            if (name == null)
            {
                Logger.Warn("VkShaderProgram GUID-fallback (no-source ctor) — caller did not pass a stable name. This causes pipeline-cache misses. Stack:\n{Stack}", Environment.StackTrace);
            }
            // The "N" GUID format gives 32 hex digits and only the first 8 are kept, so a fallback
            // name looks like "VkShader_" followed by 8 hex characters.
            _name = name ?? "VkShader_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Builds a random fallback name for the vertex/fragment-source ctor and
        /// logs a warning with the caller's stack, since unnamed programs miss
        /// the pipeline cache.
        /// </summary>
        private static string LogAndMakeVsfsFallbackName()
        {
            string fallback = "VkShader_VSFS_" + Guid.NewGuid().ToString("N").Substring(0, 8);
            Logger.Warn("VkShaderProgram VSFS GUID-fallback '{Name}' — caller did not pass a stable name. Each call = pipeline cache miss (TDR risk on scroll). Stack:\n{Stack}",
                fallback, Environment.StackTrace);
            return fallback;
        }

        /// <summary>
        /// The fallback name is computed before the chained constructor runs, so that constructor
        /// never sees null here and only the VSFS warning is logged. If compilation fails, the
        /// constructor throws. Modules from the failed attempt are already destroyed inside
        /// TryHotReload, and there were none before it.
        /// </summary>
        internal VkShaderProgram(VkContext context, IVkShaderCompiler compiler, string vertexSource,
                                 string fragmentSource, string name = null)
            : this(context, compiler, name ?? LogAndMakeVsfsFallbackName())
        {
            var stages = new Dictionary<ShaderStageType, string>
            {
                { ShaderStageType.VertexShader, vertexSource },
                { ShaderStageType.FragmentShader, fragmentSource }
            };

            if (!TryHotReload(stages, "runtime", out var error))
            {
                throw new InvalidOperationException($"Failed to compile Vulkan shader program '{_name}': {error}");
            }
        }

        /// <summary>
        /// The fallback name here is built without any warning. On a compile failure the half-built
        /// program is disposed before the exception is thrown, so the caller never receives it.
        /// </summary>
        internal static VkShaderProgram CreateCompute(VkContext context, IVkShaderCompiler compiler, string computeSource, string name = null)
        {
            var program = new VkShaderProgram(context, compiler, name ?? "VkShader_Compute_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            var stages = new Dictionary<ShaderStageType, string> { { ShaderStageType.ComputeShader, computeSource } };
            if (!program.TryHotReload(stages, "runtime", out var error))
            {
                program.Dispose();
                throw new InvalidOperationException($"Failed to compile Vulkan compute program '{program._name}': {error}");
            }

            return program;
        }

        /// <summary>
        /// Compiles each stage with no extra defines, targeting "vulkan1.3" and tagged with the
        /// program name. It stops at the first failing stage and returns false with the compiler's
        /// message. The current modules are only replaced once every stage has produced a module.
        /// </summary>
        internal bool TryHotReload(IReadOnlyDictionary<ShaderStageType, string> stageSources, string sourceOrigin, out string error)
        {
            ThrowIfDisposed();
            error = string.Empty;
            // Rejecting null or empty input leaves the existing modules untouched.
            if (stageSources == null || stageSources.Count == 0)
            {
                error = "No shader stages provided for compilation";
                return false;
            }

            var newModules = new Dictionary<ShaderStageType, ShaderModule>();
            try
            {
                foreach (var stageSource in stageSources)
                {
                    var compile = _compiler.Compile(stageSource.Value, stageSource.Key, Array.Empty<string>(), "vulkan1.3", _name);
                    if (!compile.Success)
                    {
                        error = compile.Error;
                        Logger.Error("VkShaderProgram '{Name}' compile fail [{Stage}] origin={Origin}: {Error}", _name, stageSource.Key, sourceOrigin, compile.Error);
                        // Only the modules created during this attempt are destroyed. The modules
                        // already in _shaderModules stay alive.
                        DestroyModules(newModules.Values);
                        return false;
                    }

                    // If the factory throws, the catch block below destroys the modules this loop
                    // already created.
                    newModules[stageSource.Key] = _context.ShaderModuleFactory.CreateShaderModule(compile.Spirv);
                    // Layout metadata only attaches from the fragment or compute stage.
                    if (stageSource.Key == ShaderStageType.FragmentShader
                        || stageSource.Key == ShaderStageType.ComputeShader)
                    {
                        // Only non-null metadata replaces the stored lists, so a compile that
                        // reports none keeps the earlier UboMembers or SamplerBindings.
                        if (compile.UboMembers != null)
                            UboMembers = compile.UboMembers;
                        if (compile.SamplerBindings != null)
                            SamplerBindings = compile.SamplerBindings;
                    }
                }

                // The old set is destroyed and cleared as a whole, so a stage left out of
                // stageSources is dropped. For example, reloading with only fragment source leaves
                // no vertex module.
                DestroyModules(_shaderModules.Values);
                _shaderModules.Clear();
                foreach (var module in newModules)
                {
                    _shaderModules[module.Key] = module.Value;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any exception from the compiler or the module factory lands here. The previous
                // modules survive and the exception text becomes the error.
                error = ex.Message;
                Logger.Error(ex, "VkShaderProgram '{Name}' hot-reload failed, preserving previous shader modules", _name);
                DestroyModules(newModules.Values);
                return false;
            }
        }

        /// <summary>
        /// Marks this program as the calling thread's current program and makes no Vulkan calls.
        /// With no compiled stages it still becomes current, and the only extra effect is a
        /// warning.
        /// </summary>
        public void Use()
        {
            ThrowIfDisposed();
            IsActive = true;
            _currentActive = this;
            if (_shaderModules.Count == 0)
            {
                Logger.Warn("VkShaderProgram.Use(): '{Name}' has no compiled stages; fallback path will be used", _name);
                return;
            }
        }

        /// <summary>
        /// The thread slot is cleared only if it still points at this program, so deactivating a
        /// stale program does not wipe out another program's slot. Unlike most members, this does
        /// not check for disposal.
        /// </summary>
        internal void Deactivate()
        {
            IsActive = false;
            if (ReferenceEquals(_currentActive, this))
                _currentActive = null;
        }

        /// <summary>
        /// Repeated calls for the same block overwrite the earlier index.
        /// </summary>
        public void BindUniformBlock(string blockName, int bindingIndex)
        {
            ThrowIfDisposed();
            _uniformBlockBindings[blockName] = bindingIndex;
        }

        /// <summary>
        /// Example: the first call with "pos" returns 0, a first call with "uv" returns 1, and
        /// asking for "pos" again returns 0.
        /// </summary>
        public int GetAttribLocation(string name)
        {
            ThrowIfDisposed();
            if (_attribLocationMap.TryGetValue(name, out var loc))
            {
                return loc;
            }

            var nextLoc = _nextAttribLocation;
            _nextAttribLocation = nextLoc + 1;
            _attribLocationMap[name] = nextLoc;
            return nextLoc;
        }

        /// <summary>
        /// Uses the same first-come numbering as attributes, but with its own counter.
        /// </summary>
        public int GetUniformLocation(string name)
        {
            ThrowIfDisposed();
            return GetOrCreateLocation(name);
        }

        public void SetFloat(string name, float value) => SetUniform(name, value);
        public void SetInt(string name, int value) => SetUniform(name, value);
        public void SetBool(string name, bool value) => SetUniform(name, value);
        public void SetVector2(string name, Vector2 value) => SetUniform(name, value);
        public void SetVector2(string name, float x, float y) => SetUniform(name, new Vector2(x, y));
        public void SetVector3(string name, Vector3 value) => SetUniform(name, value);
        public void SetVector3(string name, float x, float y, float z) => SetUniform(name, new Vector3(x, y, z));
        public void SetVector4(string name, Vector4 value) => SetUniform(name, value);
        /// <summary>
        /// Matrix3 and Matrix4 are structs, so the cache holds a boxed copy, and later changes to
        /// the caller's matrix do not reach it.
        /// </summary>
        public void SetMatrix3(string name, ref Matrix3 value) => SetUniform(name, value);
        public void SetMatrix4(string name, ref Matrix4 value) => SetUniform(name, value);
        public void SetColor(string name, Color4 value) => SetUniform(name, value);
        /// <summary>
        /// Arrays are stored by reference, so changing the caller's array after this call also
        /// changes the cached value.
        /// </summary>
        public void SetFloatArray(string name, float[] values) => SetUniform(name, values ?? throw new ArgumentNullException(nameof(values)));
        public void SetVector4Array(string name, Vector4[] values) => SetUniform(name, values ?? throw new ArgumentNullException(nameof(values)));
        /// <summary>
        /// The width and height are stored as a Vector2, so a reader must ask for Vector2, not
        /// Size.
        /// </summary>
        public void SetSize(string name, Size size) => SetUniform(name, new Vector2(size.Width, size.Height));

        /// <summary>
        /// The stored type must match T. For example, after SetInt("n", 1), calling
        /// TryGetUniform&lt;float&gt;("n") returns false because a boxed int is not a float.
        /// </summary>
        internal bool TryGetUniform<T>(string name, out T value)
        {
            if (_uniforms.TryGetValue(name, out var raw) && raw is T typed)
            {
                value = typed;
                return true;
            }

            value = default;
            return false;
        }

        /// <summary>
        /// Copies the dictionary so a flush can enumerate it while the cache keeps changing. Values
        /// are not deep-copied, so arrays are still shared.
        /// </summary>
        internal IReadOnlyDictionary<string, object> SnapshotUniformsForFlush()
            => new Dictionary<string, object>(_uniforms);

        /// <summary>
        /// Only values are removed. Locations, attribute locations and block bindings are kept.
        /// </summary>
        internal void ClearUniformCache() => _uniforms.Clear();

        /// <summary>
        /// Static across all programs, with keys of the form "shader::uniform". Each pair is warned
        /// about at most once for the life of the process, even if the same shader name is created
        /// again.
        /// </summary>
        private static readonly HashSet<string> _badFloatReported = new HashSet<string>();

        /// <summary>
        /// A NaN or Inf value is still stored; the check only produces a warning.
        /// </summary>
        private void SetUniform(string name, object value)
        {
            ThrowIfDisposed();
            if (value != null && DetectBadFloat(value))
            {
                string key = _name + "::" + name;
                if (_badFloatReported.Add(key))
                {
                    Logger.Warn("VkShaderProgram.SetUniform: NaN/Inf in uniform '{Uniform}' on shader '{Shader}' value={Value}",
                        name, _name, value);
                }
            }
            _uniforms[name] = value;
        }

        /// <summary>
        /// Cheap float NaN/Inf probe.
        /// </summary>
        private static bool DetectBadFloat(object value)
        {
            // Floats and vectors and matrices
            if (value is float f) return float.IsNaN(f) || float.IsInfinity(f);
            if (value is double d) return double.IsNaN(d) || double.IsInfinity(d);
            if (value is Vector2 v2) return float.IsNaN(v2.X) || float.IsNaN(v2.Y) || float.IsInfinity(v2.X) || float.IsInfinity(v2.Y);
            if (value is Vector3 v3) return float.IsNaN(v3.X) || float.IsNaN(v3.Y) || float.IsNaN(v3.Z) || float.IsInfinity(v3.X) || float.IsInfinity(v3.Y) || float.IsInfinity(v3.Z);
            if (value is Vector4 v4) return float.IsNaN(v4.X) || float.IsNaN(v4.Y) || float.IsNaN(v4.Z) || float.IsNaN(v4.W) || float.IsInfinity(v4.X) || float.IsInfinity(v4.Y) || float.IsInfinity(v4.Z) || float.IsInfinity(v4.W);
            // Walks all 16 elements through the indexer and returns at the first NaN or infinity.
            // The Matrix3 branch below does the same for 9 elements.
            if (value is Matrix4 m4)
            {
                for (int i = 0; i < 4; i++)
                    for (int j = 0; j < 4; j++)
                    {
                        float x = m4[i, j];
                        if (float.IsNaN(x) || float.IsInfinity(x)) return true;
                    }
                return false;
            }
            if (value is Matrix3 m3)
            {
                for (int i = 0; i < 3; i++)
                    for (int j = 0; j < 3; j++)
                    {
                        float x = m3[i, j];
                        if (float.IsNaN(x) || float.IsInfinity(x)) return true;
                    }
                return false;
            }
            if (value is float[] fa)
            {
                for (int i = 0; i < fa.Length; i++)
                {
                    float x = fa[i];
                    if (float.IsNaN(x) || float.IsInfinity(x)) return true;
                }
                return false;
            }
            if (value is Vector4[] v4a)
            {
                for (int i = 0; i < v4a.Length; i++)
                {
                    Vector4 v = v4a[i];
                    if (float.IsNaN(v.X) || float.IsNaN(v.Y) || float.IsNaN(v.Z) || float.IsNaN(v.W)
                     || float.IsInfinity(v.X) || float.IsInfinity(v.Y) || float.IsInfinity(v.Z) || float.IsInfinity(v.W))
                        return true;
                }
                return false;
            }
            return false;
        }

        /// <summary>
        /// Shared by GetUniformLocation. A name that is new gets the counter's current value, and
        /// the counter moves up by one.
        /// </summary>
        private int GetOrCreateLocation(string name)
        {
            if (_locationMap.TryGetValue(name, out var location))
            {
                return location;
            }

            var nextLocation = _nextLocation;
            _nextLocation = nextLocation + 1;
            _locationMap[name] = nextLocation;
            return nextLocation;
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(nameof(VkShaderProgram));
            }
        }

        /// <summary>
        /// Entries with a zero handle are skipped, so default ShaderModule values never reach
        /// DestroyShaderModule. Modules are destroyed on the context's device.
        /// </summary>
        private unsafe void DestroyModules(IEnumerable<ShaderModule> modules)
        {
            foreach (var module in modules)
            {
                if (module.Handle != 0)
                {
                    _context.Api.DestroyShaderModule(_context.Device, module, null);
                }
            }
        }

        /// <summary>
        /// A second call returns right away, so modules are never destroyed twice. Only the calling
        /// thread's current-program slot can be cleared, because that field is thread-static.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
                return;

            _disposed = true;
            DestroyModules(_shaderModules.Values);
            _shaderModules.Clear();
            _uniforms.Clear();
            _locationMap.Clear();
            _attribLocationMap.Clear();
            _uniformBlockBindings.Clear();
            IsActive = false;
            if (ReferenceEquals(_currentActive, this))
                _currentActive = null;
        }
    }
}
