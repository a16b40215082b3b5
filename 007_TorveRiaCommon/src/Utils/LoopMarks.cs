using System;
using System.Collections.Generic;

namespace TorveRia.Common.Utils;

/// <summary>
/// Отметки зацикливания — моменты на шкале времени, где фаза эффекта проходит кратное периоду.
/// </summary>
public static class LoopMarks
{
    /// <summary>Потолок числа отметок — защита от слишком мелкого периода.</summary>
    public const int MaxMarks = 100000;

    /// <summary>Потолок числа шагов выборки фазы по всей длительности.</summary>
    public const int MaxSteps = 20000;

    /// <summary>Наименьший шаг выборки — 1/120 с.</summary>
    public const double MinStepSeconds = 1.0 / 120.0;
    private const double Eps = 1e-9;

    /// <summary>Отметки при постоянной скорости: k-я отметка — k·период/|скорость|.</summary>
    public static void ComputeConstant(double duration, double speed, double period, List<double> marks)
    {
        marks.Clear();
        // The negated comparisons also reject NaN duration or period.
        if (!(duration > 0) || !(period > 0) || double.IsNaN(speed) || Math.Abs(speed) < 1e-12)
            return;

        var interval = period / Math.Abs(speed);
        if (!(interval > 0) || double.IsInfinity(interval))
            return;

        for (long k = 1; ; k++)
        {
            var t = k * interval;
            // A mark at or within Eps of the end of the timeline is left out.
            if (t >= duration - Eps || marks.Count >= MaxMarks)
                break;

            marks.Add(t);
        }
    }

    /// <summary>
    /// Отметки по выборке фазы на [0, длительность] шагами не мельче <see cref="MinStepSeconds"/> и не более <see cref="MaxSteps"/>.
    /// На каждом шаге, где фаза прошла кратное периоду, момент прохода находится линейной интерполяцией; фаза может и убывать.
    /// </summary>
    public static void Compute(
        double duration,
        Func<double, double> effectTime,
        Func<double, double> periodAt,
        List<double> marks)
    {
        marks.Clear();
        if (!(duration > 0))
            return;

        // Step length is duration/steps, never under 1/120 s; a 10-minute span hits MaxSteps,
        // which gives a step of 0.03 s.
        var steps = (int)Math.Min(MaxSteps, Math.Ceiling(duration / MinStepSeconds));
        if (steps < 1) steps = 1;
        var dt = duration / steps;
        var phase = Safe(effectTime(0));

        for (var i = 1; i <= steps; i++)
        {
            var t0 = (i - 1) * dt;
            // The last sample is taken exactly at duration so that floating-point drift in i·dt
            // cannot miss the end.
            var t1 = i == steps ? duration : i * dt;
            var phase1 = Safe(effectTime(t1));

            if (phase1 != phase)
            {
                // The period is read at the end of the interval and applies to the whole step.
                var period = periodAt(t1);
                if (period > 0 && !double.IsInfinity(period))
                {
                    // Момент, где линейно интерполированная фаза равна заданному значению.
                    var phase0 = phase;
                    var delta = phase1 - phase;
                    double At(double k) => t0 + (k - phase0) / delta * (t1 - t0);

                    if (phase1 > phase)
                    {
                        // The first multiple strictly above phase0; Eps keeps a mark that sits
                        // exactly on phase0 from being counted twice across steps.
                        for (var k = Math.Floor(phase0 / period + Eps) + 1; k * period <= phase1 + Eps; k++)
                        {
                            if (!Add(At(k * period), duration, marks))
                                return;
                        }
                    }
                    else
                    {
                        // The mirror case for falling phase: multiples below phase0 down to
                        // phase1.
                        for (var k = Math.Ceiling(phase0 / period - Eps) - 1; k * period >= phase1 - Eps; k--)
                        {
                            if (!Add(At(k * period), duration, marks))
                                return;
                        }
                    }
                }

                // The phase only advances on a change; the stored value is always the last
                // distinct sample.
                phase = phase1;
            }
        }
    }

    /// <summary>
    /// NaN and infinite phase count as 0 and can cause spurious crossings, but they never poison
    /// the interpolation.
    /// </summary>
    private static double Safe(double v) => double.IsNaN(v) || double.IsInfinity(v) ? 0 : v;

    private static bool Add(double t, double duration, List<double> marks)
    {
        if (marks.Count >= MaxMarks)
            return false;

        // Marks at 0 or at the end are dropped, but they still count as processed and do not stop
        // the loop.
        if (t > Eps && t < duration - Eps)
            marks.Add(t);

        return true;
    }
}
