/*
 * Declares what every backend's compiled shader program must offer: Use makes it current, and
 * uniforms are set by name, by location lookup or through uniform-block bindings.
 */
using OpenTK.Mathematics;
using System.Drawing;

namespace TorveRia.Common.Interfaces.Graphics;

public interface IShaderProgram : IDisposable
{
    void Use();
    void BindUniformBlock(string blockName, int bindingIndex);

    int GetAttribLocation(string name);
    int GetUniformLocation(string name);

    void SetFloat(string name, float value);
    void SetInt(string name, int value);
    void SetBool(string name, bool value);

    void SetVector2(string name, Vector2 value);
    void SetVector2(string name, float x, float y);
    void SetVector3(string name, Vector3 value);
    void SetVector3(string name, float x, float y, float z);
    void SetVector4(string name, Vector4 value);

    void SetMatrix3(string name, ref Matrix3 value);
    /// <summary>
    /// The by-value overloads copy the matrix into a parameter and forward it by ref, so an
    /// implementer only writes the ref versions.
    /// </summary>
    void SetMatrix3(string name, Matrix3 value) => SetMatrix3(name, ref value);
    void SetMatrix4(string name, ref Matrix4 value);
    void SetMatrix4(string name, Matrix4 value) => SetMatrix4(name, ref value);

    void SetColor(string name, Color4 value);
    /// <summary>
    /// Scales the 0–255 System.Drawing channels into 0–1 floats; for example, R = 255 becomes 1.0
    /// and R = 128 becomes about 0.502.
    /// </summary>
    void SetColor(string name, Color value)
        => SetColor(name, new Color4(value.R / 255f, value.G / 255f, value.B / 255f, value.A / 255f));

    void SetFloatArray(string name, float[] values);
    void SetVector4Array(string name, Vector4[] values);

    // Backend-neutral size setter for LSDX shaders that expect vec2 uResolution
    void SetSize(string name, Size size);
}
