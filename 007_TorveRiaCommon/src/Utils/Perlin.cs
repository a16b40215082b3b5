using System;

namespace TorveRia.Common.Utils;

/// <summary>
/// One-dimensional Perlin (gradient) noise: smooth, repeatable, in -1..1, zero at whole numbers.
/// </summary>
public static class Perlin
{
    private const int TableSize = 256;

    /// <summary>A fixed permutation of 0..255, so the same input always gives the same noise.</summary>
    private static readonly int[] Permutation = CreatePermutation();

    private static int[] CreatePermutation()
    {
        var table = new int[TableSize * 2];
        for (int i = 0; i < TableSize; i++) table[i] = i;
        var random = new Random(1);
        for (int i = TableSize - 1; i > 0; i--)
        {
            int j = random.Next(i + 1);
            (table[i], table[j]) = (table[j], table[i]);
        }
        Array.Copy(table, 0, table, TableSize, TableSize);
        return table;
    }

    public static double Noise(double x)
    {
        double floor = Math.Floor(x);
        int cell = (int)((long)floor & (TableSize - 1));
        double t = x - floor;
        double left = Gradient(Permutation[cell], t);
        double right = Gradient(Permutation[cell + 1], t - 1);
        // Each gradient term is at most 0.5 in size between two lattice points, so doubling keeps
        // the result in -1..1.
        return 2 * (left + (Fade(t) * (right - left)));
    }

    private static double Fade(double t) => t * t * t * ((t * ((t * 6) - 15)) + 10);

    private static double Gradient(int hash, double distance)
    {
        // Gradients of slope 1/8..1 in either direction, picked by the low four bits of the hash.
        double slope = ((hash & 7) + 1) / 8.0;
        return (hash & 8) == 0 ? slope * distance : -slope * distance;
    }
}
