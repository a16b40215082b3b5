using OpenTK.Mathematics;

namespace TorveRia.Common.Graphics;

/// <summary>
/// Математика накопительной TAA главного кадра: jitter, доля смешивания и репроекция истории.
/// OpenGL-ресурсы, шейдеры и показ результата принадлежат рендереру.
/// </summary>
public sealed class TemporalAntialiasing
{
    /// <summary>Минимальная доля нового кадра: не даёт истории помнить устаревшее вечно.</summary>
    public const float MinBlend = 0.1f;
    /// <summary>Нижняя граница доли нового кадра для шумной окрестности при неподвижной камере.</summary>
    public const float NoisyMinBlend = 0.0625f;
    /// <summary>Нижняя граница доли нового кадра для шумной окрестности при движущейся камере.</summary>
    public const float MovingNoisyMinBlend = 0.2f;
    /// <summary>Длина цикла Halton-последовательности.</summary>
    public const int JitterCycle = 8;

    /// <summary>Размер, на котором была накоплена история: смена размера её обнуляет.</summary>
    private int _lastWidth, _lastHeight;
    private bool _hasLast;

    /// <summary>Сколько кадров уже усреднено.</summary>
    private int _accumulated;

    private int _jitterIndex;
    private Matrix4d _prevViewProjection;
    private bool _hasPrevViewProjection;

    /// <summary>
    /// Сдвиг проекции в нормализованных координатах для текущего кадра, чтобы подпиксельные сдвиги
    /// давали новые выборки.
    /// </summary>
    public Vector2d JitterNdc { get; private set; }

    /// <summary>Сброшена (первый кадр или смена размера) — история не усредняется.</summary>
    public bool IsReset => Blend >= 1f;

    /// <summary>Сколько кадров уже накоплено.</summary>
    public int Accumulated => _accumulated;

    /// <summary>Камера сдвинулась с прошлого кадра (репроекция не единичная).</summary>
    public bool CameraMoved { get; private set; }

    /// <summary>Доля нового кадра при смешивании с историей.</summary>
    public float Blend { get; private set; } = 1f;

    /// <summary>Матрица репроекции из текущего кадра в предыдущий.</summary>
    public Matrix4d Reprojection { get; private set; } = Matrix4d.Identity;

    /// <summary>
    /// Начать кадр: выбрать сдвиг и долю нового кадра.
    /// <para>
    /// Первый кадр, смена размера и явный сброс дают полный вес нового кадра и обнуляют
    /// накопление.
    /// </para>
    /// </summary>
    public void BeginFrame(int width, int height, bool forceReset = false)
    {
        // A non-positive size counts as a size change, so the history is never blended across a
        // minimised or zero-sized frame.
        bool sizeChanged = forceReset || !_hasLast
                                      || width != _lastWidth || height != _lastHeight
                                      || width <= 0 || height <= 0;

        _lastWidth = width;
        _lastHeight = height;
        // Only a real size is remembered as valid history, so the first frame after a zero size
        // starts a fresh accumulation.
        _hasLast = width > 0 && height > 0;

        // Reprojection is rebuilt in EndFrame; until then this frame behaves as if the camera were
        // still.
        Reprojection = Matrix4d.Identity;
        CameraMoved = false;

        if (sizeChanged)
        {
            _accumulated = 0;
            Blend = 1f;
            // Dropping the previous matrix keeps EndFrame from reprojecting against a frame of a
            // different size.
            _hasPrevViewProjection = false;
        }
        else
        {
            _accumulated++;
            // Example: the third blended frame has _accumulated = 3, so Blend = max(0.1, 1/4) =
            // 0.25.
            Blend = BlendFor(_accumulated);
        }

        // Without a real size there is no pixel to scale by, and dividing by width or height would
        // give infinity.
        if (width <= 0 || height <= 0)
        {
            JitterNdc = Vector2d.Zero;
            return;
        }

        // Halton-сдвиг в (-0.5..0.5) px переводится в NDC.
        _jitterIndex = (_jitterIndex + 1) % JitterCycle;
        Vector2d px = JitterPixels(_jitterIndex);
        // A pixel shift becomes NDC by 2/size, because NDC spans 2 units across the frame.
        // Example: 0.25 px at width 1000 gives 0.0005.
        JitterNdc = new Vector2d(2.0 * px.X / width, 2.0 * px.Y / height);
    }

    /// <summary>
    /// Закончить кадр: запомнить матрицу и вычислить репроекцию из текущего кадра в предыдущий.
    /// </summary>
    public void EndFrame(Matrix4d viewProjection)
    {
        Reprojection = Matrix4d.Identity;
        CameraMoved = false;

        double det = viewProjection.Determinant;
        // A singular or non-finite matrix cannot be inverted, so the history is reset instead of
        // being reprojected with garbage.
        if (!IsFinite(viewProjection) || det == 0.0 || !double.IsFinite(det))
        {
            ResetAccumulation();
            return;
        }

        // On a reset frame only the matrix is stored; reprojection starts on the next frame.
        if (!IsReset && _hasPrevViewProjection)
        {
            Matrix4d reprojection;
            try
            {
                Matrix4d inv = Matrix4d.Invert(viewProjection);
                // In OpenTK's row-vector order this maps current clip space to world and then to
                // the previous clip space.
                reprojection = inv * _prevViewProjection;
            }
            catch (InvalidOperationException)
            {
                ResetAccumulation();
                return;
            }

            if (!IsFinite(reprojection))
            {
                ResetAccumulation();
                return;
            }

            Reprojection = reprojection;
            // Tiny numeric drift under 1e-7 per element does not count as motion.
            CameraMoved = !NearlyIdentity(reprojection);
        }

        _prevViewProjection = viewProjection;
        _hasPrevViewProjection = true;
    }

    /// <summary>
    /// Обнулить историю: следующий кадр начнёт накопление заново.
    /// </summary>
    public void Invalidate()
    {
        // Clearing _hasLast makes the next BeginFrame treat the frame as resized, which resets
        // Blend and the accumulation count.
        _hasLast = false;
        _hasPrevViewProjection = false;
    }

    private void ResetAccumulation()
    {
        _accumulated = 0;
        Blend = 1f;
        Reprojection = Matrix4d.Identity;
        CameraMoved = false;
        _hasPrevViewProjection = false;
    }

    /// <summary>Матрица репроекции построчно в 16 float.</summary>
    public float[] ReprojectionFloats()
    {
        Matrix4d r = Reprojection;
        var floats = new float[16];
        for (int row = 0; row < 4; row++)
        {
            for (int col = 0; col < 4; col++)
            {
                // Row-major order; the shader side must read it with the same layout.
                floats[(row * 4) + col] = (float)r[row, col];
            }
        }

        return floats;
    }

    /// <summary>UV этой же точки в предыдущем кадре по её глубине (0..1) и матрице репроекции.</summary>
    public static Vector2d ReprojectUv(Matrix4d reprojection, Vector2d uv, double depth)
    {
        Vector4d clip = Vector4d.TransformRow(
            new Vector4d(uv.X * 2.0 - 1.0, 1.0 - (uv.Y * 2.0), depth * 2.0 - 1.0, 1.0),
            reprojection);
        // A point with w near zero has no finite UV; NaN tells the caller the history sample is
        // invalid.
        if (Math.Abs(clip.W) < 1e-12)
        {
            return new Vector2d(double.NaN, double.NaN);
        }

        // The V axis is flipped because UV grows downward while NDC Y grows upward.
        return new Vector2d((clip.X / clip.W * 0.5) + 0.5, 0.5 - (clip.Y / clip.W * 0.5));
    }

    /// <summary>
    /// Доля нового кадра после <paramref name="accumulated"/> усреднений: 1/(n+1), но не ниже
    /// <see cref="MinBlend"/>; без накопления — 1.
    /// </summary>
    public static float BlendFor(int accumulated)
    {
        if (accumulated <= 0)
        {
            return 1f;
        }

        // Example: accumulated = 20 gives 1/21 ≈ 0.048, which is clamped up to 0.1.
        return Math.Max(MinBlend, 1f / (accumulated + 1));
    }

    /// <summary>
    /// Доля нового кадра с учётом шумности окрестности и движения камеры.
    /// <para>
    /// Шумная окрестность при движущейся камере — не ниже <see cref="MovingNoisyMinBlend"/>;
    /// шумная при неподвижной — 1/(n+1), но не ниже <see cref="NoisyMinBlend"/>; иначе —
    /// <see cref="BlendFor"/>.
    /// </para>
    /// </summary>
    public static float ResolveBlend(int accumulated, bool noisy, bool cameraMoved)
    {
        if (accumulated <= 0)
        {
            return 1f;
        }

        if (noisy && cameraMoved)
        {
            // With a moving camera and a noisy neighbourhood at least 20% of the new frame is
            // used, so smeared history fades quickly.
            return Math.Max(MovingNoisyMinBlend, BlendFor(accumulated));
        }

        return !noisy || cameraMoved
            ? BlendFor(accumulated)
            : Math.Max(NoisyMinBlend, 1f / (accumulated + 1));
    }

    /// <summary>
    /// Допуск по глубине при сравнении с окрестностью: растёт к ближним точкам и шире при
    /// движущейся камере.
    /// </summary>
    public static float DepthRejectTolerance(float z, bool moving)
    {
        // Example: a still camera at z = 0.9 gives 0.005·0.1 + 0.000002 = 0.000502.
        return moving
            ? (0.02f * Math.Max(1f - z, 0f)) + 0.00002f
            : (0.005f * Math.Max(1f - z, 0f)) + 0.000002f;
    }

    /// <summary>
    /// True when <paramref name="z"/> differs from the window centre by more than the tolerance
    /// and lies outside the 3×3 window's min/max range widened by the tolerance.
    /// </summary>
    public static bool DepthOutsideWindow(ReadOnlySpan<float> window, float z, float tolerance)
    {
        if (window.Length != 9)
        {
            throw new ArgumentException("3x3 window expected", nameof(window));
        }

        // A depth close to the centre sample is accepted even when the window's edges differ.
        if (Math.Abs(z - window[4]) <= tolerance)
        {
            return false;
        }

        float min = window[0];
        float max = window[0];
        for (int i = 1; i < 9; i++)
        {
            min = Math.Min(min, window[i]);
            max = Math.Max(max, window[i]);
        }

        return z < min - tolerance || z > max + tolerance;
    }

    /// <summary>Temporal depth-clamp decision: reject history if the expected previous depth is outside the previous neighbourhood and, with a static camera, the previous centre depth is also outside the current neighbourhood.</summary>
    public static bool HistoryRejectedByDepth(
        float expectedPrevDepth,
        ReadOnlySpan<float> prevWindow,
        ReadOnlySpan<float> currentWindow,
        bool cameraMoved)
    {
        bool windowRejected = DepthOutsideWindow(prevWindow, expectedPrevDepth, DepthRejectTolerance(expectedPrevDepth, cameraMoved));
        // With a still camera, history is rejected only if the previous centre also falls outside
        // the current window; this two-sided test keeps noise from causing false rejects.
        if (windowRejected && !cameraMoved)
        {
            float at = prevWindow[4];
            windowRejected = DepthOutsideWindow(currentWindow, at, DepthRejectTolerance(at, false));
        }

        return windowRejected;
    }

    /// <summary>
    /// Halton(2,3)-сдвиг в пикселях, центрированный в ноль и лежащий в (-0.5..0.5).
    /// </summary>
    public static Vector2d JitterPixels(int index)
    {
        // The +1 skips Halton index 0, which is 0 in every base and would always give a corner
        // offset of -0.5.
        int seq = (index % JitterCycle) + 1;
        return new Vector2d(Halton(seq, 2) - 0.5, Halton(seq, 3) - 0.5);
    }

    /// <summary>Элемент последовательности Халтона по основанию <paramref name="b"/>.</summary>
    public static double Halton(int index, int b)
    {
        double f = 1.0;
        double r = 0.0;
        while (index > 0)
        {
            f /= b;
            // Each base-b digit of the index is mirrored past the radix point. Example: index 3 in
            // base 2 is binary 11, giving 0.11 = 0.75.
            r += f * (index % b);
            index /= b;
        }

        return r;
    }

    /// <summary>
    /// Применить сдвиг к матрице проекции (пост-умножение на трансляцию через OpenTK row-vector).
    /// </summary>
    public static Matrix4d ApplyJitter(Matrix4d projection, Vector2d jitterNdc)
    {
        // A zero jitter returns the matrix unchanged and skips the multiply.
        if (jitterNdc.X == 0.0 && jitterNdc.Y == 0.0)
        {
            return projection;
        }

        // Translating after the projection in row-vector order moves the clip-space XY by
        // jitter·w, which is a fixed NDC shift after the divide.
        return projection * Matrix4d.CreateTranslation(jitterNdc.X, jitterNdc.Y, 0.0);
    }

    private static bool IsFinite(Matrix4d m)
    {
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                if (!double.IsFinite(m[r, c]))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool NearlyIdentity(Matrix4d m)
    {
        for (int r = 0; r < 4; r++)
        {
            for (int c = 0; c < 4; c++)
            {
                double expected = r == c ? 1.0 : 0.0;
                if (Math.Abs(m[r, c] - expected) > 1e-7)
                {
                    return false;
                }
            }
        }

        return true;
    }
}
