/*
 * Adapts one VkShaderProgram to the ICompilableShader interface. Stage sources arrive one at a
 * time and are stored per stage type, mirrored into the observable ShaderDataList. Each addition
 * hot-reloads the program with every stage collected so far. Use, uniform binding and all setters
 * forward straight to that program, and Dispose disposes it once.
 */
using System.Collections.ObjectModel;
using System.Drawing;
using TorveRia.Common.Enums.Graphics;
using TorveRia.Common.Interfaces.Graphics;
using OpenTK.Mathematics;

namespace ValdeZa.Vulkan.VkBackend;

public sealed class VkCompilableShader : ICompilableShader
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Holds at most one entry per stage type; a repeated stage overwrites its entry's source
    /// instead of adding another.
    /// </summary>
    public ObservableCollection<ShaderData> ShaderDataList { get; } = new();

    private readonly VkContext _ctx;
    private readonly IVkShaderCompiler _compiler;
    /// <summary>
    /// The latest source for each stage, where the last write wins. The whole map is handed to each
    /// hot reload.
    /// </summary>
    private readonly Dictionary<ShaderStageType, string> _stageSources = new();
    private VkShaderProgram _runtimeProgram;
    private bool _disposed;

    internal VkCompilableShader(VkContext ctx, IVkShaderCompiler compiler)
    {
        _ctx = ctx;
        _compiler = compiler;
        // The program is created up front with no sources, and AddShaderSource fills it in later.
        _runtimeProgram = new VkShaderProgram(_ctx, _compiler, "VkCompilableShader");
    }

    /// <summary>
    /// Returns string.Empty on success, otherwise the error text. A blank or whitespace source is
    /// rejected without changing any state.
    /// </summary>
    public string AddShaderSource(string shaderSource, ShaderStageType type)
    {
        ThrowIfDisposed();

        if (string.IsNullOrWhiteSpace(shaderSource))
        {
            return "Shader source is empty";
        }

        // The source is stored before the reload, so it stays recorded even if the reload fails
        // and is included in the next attempt.
        _stageSources[type] = shaderSource;

        bool found = false;
        // A linear scan over a list of at most one entry per stage type.
        for (int i = 0; i < ShaderDataList.Count; i++)
        {
            if (ShaderDataList[i].ShaderType == type)
            {
                ShaderDataList[i].ShaderSource = shaderSource;
                found = true;
                break;
            }
        }

        if (!found)
        {
            ShaderDataList.Add(new ShaderData
            {
                ShaderSource = shaderSource,
                ShaderType = type
            });
        }

        // Every stage added so far is reloaded together, not just the one that changed.
        if (!_runtimeProgram.TryHotReload(_stageSources, "user-runtime", out string error))
        {
            Logger.Warn("VkCompilableShader AddShaderSource failed ({Stage}): {Error}", type, error);
            return error;
        }

        return string.Empty;
    }

    public void Use() => _runtimeProgram.Use();

    public void BindUniformBlock(string blockName, int bindingIndex) => _runtimeProgram.BindUniformBlock(blockName, bindingIndex);

    public int GetAttribLocation(string name) => _runtimeProgram.GetAttribLocation(name);
    public int GetUniformLocation(string name) => _runtimeProgram.GetUniformLocation(name);

    public void SetFloat(string name, float value) => _runtimeProgram.SetFloat(name, value);
    public void SetInt(string name, int value) => _runtimeProgram.SetInt(name, value);
    public void SetBool(string name, bool value) => _runtimeProgram.SetBool(name, value);

    public void SetVector2(string name, Vector2 value) => _runtimeProgram.SetVector2(name, value);
    public void SetVector2(string name, float x, float y) => _runtimeProgram.SetVector2(name, x, y);

    public void SetVector3(string name, Vector3 value) => _runtimeProgram.SetVector3(name, value);
    public void SetVector3(string name, float x, float y, float z) => _runtimeProgram.SetVector3(name, x, y, z);

    public void SetVector4(string name, Vector4 value) => _runtimeProgram.SetVector4(name, value);

    public void SetMatrix3(string name, ref Matrix3 value) => _runtimeProgram.SetMatrix3(name, ref value);
    public void SetMatrix4(string name, ref Matrix4 value) => _runtimeProgram.SetMatrix4(name, ref value);

    public void SetColor(string name, Color4 value) => _runtimeProgram.SetColor(name, value);

    public void SetFloatArray(string name, float[] values) => _runtimeProgram.SetFloatArray(name, values);
    public void SetVector4Array(string name, Vector4[] values) => _runtimeProgram.SetVector4Array(name, values);

    public void SetSize(string name, Size size) => _runtimeProgram.SetSize(name, size);

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(VkCompilableShader));
        }
    }

    /// <summary>
    /// Disposing the program releases its Vulkan resources, and the flag keeps this from happening
    /// twice.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _runtimeProgram.Dispose();
    }
}
