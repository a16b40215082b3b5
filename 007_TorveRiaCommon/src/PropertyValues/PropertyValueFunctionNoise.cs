/*
 * Produces a smooth pseudo-random curve in 0..1 by sampling Perlin.Noise along time scaled by
 * Frequency. The random Seed shifts the sample position, and both values are saved and loaded, so
 * a reloaded or cloned function reproduces the same curve.
 */
using System;
using System.Xml;
using TorveRia.Common.Utils;
using System.Globalization;

namespace TorveRia.Common.PropertyValues;

public class PropertyValueFunctionNoise : PropertyValueFunction
{
    public override PropertyFunctionType Type => PropertyFunctionType.Noise;

    public double Frequency { get; set; }

    public int Seed { get; set; }

    public PropertyValueFunctionNoise()
    {
        var rand = new Random();
        Frequency = 5;
        // Random.Next excludes its upper bound, so the seed falls in 123456..999998. NewSeed below
        // draws from 100000..999998.
        Seed = rand.Next(123456, 999999);
    }

    public void NewSeed()
    {
        var rand = new Random();
        Seed = rand.Next(100000, 999999);
    }

    internal override double F(double x)
    {
        // Example: x = 2, Frequency 5, TimeOffset 0.5, Seed 200000 samples Noise at 200010.5.
        // TimeOffset is added after scaling, so it is in noise units, not seconds. Adding 1 and
        // halving maps a noise result in -1..1 to 0..1. Time does not enter this curve.
        return (Perlin.Noise((x * Frequency) + TimeOffset + Seed) + 1) / 2.0;
    }

    internal override object Clone()
    {
        var clone = new PropertyValueFunctionNoise();
        clone.Time = Time;
        clone.Minimum = Minimum;
        clone.Maximum = Maximum;
        clone.OffsetY = OffsetY;
        clone.TimeOffset = TimeOffset;
        clone.Frequency = Frequency;
        clone.Seed = Seed;
        return clone;
    }

    public override void LoadFromXml(XmlDocument document, XmlNode node)
    {
        // A missing attribute keeps the current value, such as the constructor's random seed. A
        // malformed value throws, because these parses are not inside the base class's try.
        base.LoadFromXml(document, node);
        if (node.Attributes["frequency"] != null)
            Frequency = double.Parse(node.Attributes["frequency"].Value, CultureInfo.InvariantCulture);

        if (node.Attributes["seed"] != null)
            Seed = int.Parse(node.Attributes["seed"].Value, CultureInfo.InvariantCulture);
    }
    public override void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null)
    {
        base.SaveToXml(document, node, options);
        var loadedValue = document.CreateAttribute("frequency");
        loadedValue.Value = Frequency.ToString(CultureInfo.InvariantCulture);
        node.Attributes.Append(loadedValue);
        loadedValue = document.CreateAttribute("seed");
        loadedValue.Value = Seed.ToString(CultureInfo.InvariantCulture);
        node.Attributes.Append(loadedValue);
    }
}
