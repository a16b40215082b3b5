using System.Collections.ObjectModel;
using TorveRia.Common.Enums.Graphics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>A shader program assembled from stage sources at run time.</summary>
public interface ICompilableShader : IShaderProgram
{
    ObservableCollection<ShaderData> ShaderDataList { get; }
    /// <summary>Adds and compiles one stage; returns the compiler's message, empty when it compiled.</summary>
    string AddShaderSource(string shaderSource, ShaderStageType type);
}
