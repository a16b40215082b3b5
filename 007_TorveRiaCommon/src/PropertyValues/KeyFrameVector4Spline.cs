using System;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// KeyFrame Spline supporting Vector4 and RGBA+ Extra (W1, W2)  
/// </summary>
public sealed class KeyFrameVector4Spline : KeyFrameSplineBase<KeyFrameVector4, Vector4>
{
    #region Interface
    public override Vector4 Evaluate (TimeSpan time)
    {
        return EvaluateColor(time).Vector;
    }
    #endregion

    #region Métodos Públicos
    // Return W1 (多1) and W2(多2) evaluated at the given time
    public Vector2 EvaluateExtra (TimeSpan time)
    {
        var color = EvaluateColor(time);
        return new Vector2(color.W1, color.W2);
    }

    // Evaluate RGBA + extra values, interpolating every element between key points
    public LSColor EvaluateColor (TimeSpan time)
    {
        int count = KeyFrames.Count;
        // With no keyframes the default LSColor is returned.
        if (count == 0) return default;

        if (count == 1) return KeyFrames[0].Color;

        // before the first one
        if (time <= KeyFrames[0].Time) return KeyFrames[0].Color;

        // after the last one
        if (time >= KeyFrames[count - 1].Time) return KeyFrames[count - 1].Color;

        // Considering unique keyframes sorted
        for (int i = 0; i < count - 1; i++)
        {
            var kf1 = KeyFrames[i];
            var kf2 = KeyFrames[i + 1];
            if (time >= kf1.Time && time <= kf2.Time)
            {
                // k is the fraction of the segment elapsed, 0 to 1; for keys at 100 ms and 300 ms,
                // time 150 ms gives k = 0.25.
                var k = (time - kf1.Time).TotalMilliseconds / (kf2.Time - kf1.Time).TotalMilliseconds;

                var c1 = kf1.Color;
                var c2 = kf2.Color;

                // Lerp each element including 多1 and 多2
                return new LSColor(
                    Lerp(c1.R, c2.R, k),
                    Lerp(c1.G, c2.G, k),
                    Lerp(c1.B, c2.B, k),
                    Lerp(c1.W, c2.W, k),
                    Lerp(c1.W1, c2.W1, k),
                    Lerp(c1.W2, c2.W2, k)
                );
            }
        }

        // otherwise, also return the last one
        return KeyFrames[count - 1].Color;
    } 
    #endregion

    #region Métodos Protegidos/Privados
    private static float Lerp (float a, float b, double k)
    {
        // k is a double, so the blend is done in double and rounded to float once.
        return (float)(a + (b - a) * k);
    }
    #endregion
}
