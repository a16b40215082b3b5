/*
 * Filters fixture light instances down to those whose bounds may fall inside a camera's
 * view-projection and packs them at the front of a destination array, returning how many were
 * kept. The generic overload carries a parallel value array along, so index k in both outputs
 * refers to the same fixture. A box is rejected only when all eight corners lie outside one common
 * clip plane.
 */
using TorveRia.Common.Graphics;
using OpenTK.Mathematics;

namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>
/// Отсечение приборов по пирамиде видимости камеры.
/// </summary>
public static class FixtureLightFrustumCull
{
    /// <summary>Отсечение отключено переменной окружения LS_DISABLE_LIGHT_FRUSTUM_CULL=1.</summary>
    public static readonly bool DisabledByEnv =
        Environment.GetEnvironmentVariable("LS_DISABLE_LIGHT_FRUSTUM_CULL") == "1";

    /// <summary>Отсечение включено: не отключено окружением и включён соответствующий проход кадра.</summary>
    public static bool Enabled =>
        !DisabledByEnv && SceneFrameSwitches.IsOn(SceneFramePass.LightFrustumCull);

    /// <summary>Копирует в <paramref name="dst"/> приборы с видимыми границами и возвращает их число.</summary>
    public static int Cull(
        FixtureLightInstance[] src,
        int count,
        in Matrix4d viewProjection,
        FixtureLightInstance[] dst)
    {
        // A null source or non-positive count returns 0 and leaves dst untouched.
        if (src is null || count <= 0)
        {
            return 0;
        }

        // dst must hold at least count entries; kept fixtures keep their source order.
        var written = 0;
        for (var i = 0; i < count; i++)
        {
            FixtureLightGrid.GetBounds(src[i], out var min, out var max);
            if (BoxVisible(min, max, viewProjection))
            {
                dst[written++] = src[i];
            }
        }

        return written;
    }

    /// <summary>То же, что <see cref="Cull"/>, с переносом сопутствующих значений.</summary>
    public static int Cull<T>(
        FixtureLightInstance[] src,
        int count,
        in Matrix4d viewProjection,
        FixtureLightInstance[] dst,
        T[] srcValues,
        T[] dstValues)
    {
        // If either value array is null, the plain overload runs and no values are copied.
        if (srcValues is null || dstValues is null)
        {
            return Cull(src, count, viewProjection, dst);
        }

        if (src is null || count <= 0)
        {
            return 0;
        }

        var written = 0;
        for (var i = 0; i < count; i++)
        {
            FixtureLightGrid.GetBounds(src[i], out var min, out var max);
            if (!BoxVisible(min, max, viewProjection))
            {
                continue;
            }

            // When srcValues is shorter than count, later fixtures get default instead of an
            // out-of-range read.
            dstValues[written] = i < srcValues.Length ? srcValues[i] : default!;
            dst[written++] = src[i];
        }

        return written;
    }

    /// <summary>Виден ли параллелепипед границ; некорректные границы считаются видимыми.</summary>
    public static bool BoxVisible(Vector3 min, Vector3 max, in Matrix4d viewProjection)
    {
        // Non-finite or inverted bounds are kept as visible rather than dropped.
        if (!IsFinite(min) || !IsFinite(max) || min.X > max.X || min.Y > max.Y || min.Z > max.Z)
        {
            return true;
        }

        // Each of the six bits stands for one clip plane; ANDing corner codes keeps a bit only
        // while every corner so far is outside that plane.
        var outside = 0b111111;
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner select max over min for X, Y and Z, e.g. corner 5 gives
            // (max.X, min.Y, max.Z).
            var p = new Vector3(
                (corner & 1) == 0 ? min.X : max.X,
                (corner & 2) == 0 ? min.Y : max.Y,
                (corner & 4) == 0 ? min.Z : max.Z);
            var clip = Vector4d.TransformRow(new Vector4d(p.X, p.Y, p.Z, 1d), viewProjection);

            var code = 0;
            // A corner at or behind the camera gets only the 0b100000 bit and skips the side
            // tests.
            if (clip.W <= 0d)
            {
                code = 0b100000;
            }
            else
            {
                if (clip.X < -clip.W)
                {
                    code |= 0b000001;
                }

                if (clip.X > clip.W)
                {
                    code |= 0b000010;
                }

                if (clip.Y < -clip.W)
                {
                    code |= 0b000100;
                }

                if (clip.Y > clip.W)
                {
                    code |= 0b001000;
                }

                // Only the far side is tested on Z; the near side is covered by the W <= 0 bit.
                if (clip.Z > clip.W)
                {
                    code |= 0b010000;
                }
            }

            outside &= code;
            if (outside == 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsFinite(Vector3 v)
    {
        return float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}
