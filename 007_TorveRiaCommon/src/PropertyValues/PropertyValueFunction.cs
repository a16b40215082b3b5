/*
 * Base for time-driven double curves that a PropertyValue<double> uses as its FunctionValue. Each
 * subclass supplies F, a shape over seconds; F_Normal scales it by Amplitude, adds Minimum and
 * OffsetY and clamps to Minimum..Maximum, and Evaluate feeds it TimeSpan.TotalSeconds. SaveToXml
 * writes a "type" attribute plus five numeric attributes in invariant culture, and LoadFromXml
 * reads the numbers back. A function holds no keyframes: Accepts returns false, the keyframe views
 * yield null, and the add, delete and neighbour-key members throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Utils;
using System.Xml;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace TorveRia.Common.PropertyValues;

public abstract class PropertyValueFunction : ISaveLoadArchive, INotifyPropertyChanged, IAnimatableValue<double>, IAnimatableValueBase
{
    [Browsable(false)]
    public abstract PropertyFunctionType Type { get; }
    
    /// <summary>
    /// Минимальное значение
    /// </summary>
    [DisplayName("Minimum")]
    public double Minimum { get; set; }
    /// <summary>
    /// Максимально допустимое значение
    /// </summary>
    [DisplayName("Maximum")]
    public double Maximum { get; set; }
    /// <summary>
    /// Сдвиг по времени
    /// </summary>
    [DisplayName("Time offset")]
    public double TimeOffset { get; set; }
    /// <summary>
    /// Сдвиг по Y (обязательно внутри Min..Max !)
    /// </summary>
    [DisplayName("Offset Y")]
    public double OffsetY { get; set; }
    /// <summary>
    /// Значение времени функции (один период)
    /// </summary>
    [DisplayName("Time")]
    public double Time { get; set; }

    /// <summary>
    /// Defaults give a 0..1 range with a period of 4 seconds and no offsets.
    /// </summary>
    public PropertyValueFunction()
    {
        Minimum = 0;
        Maximum = 1;
        Time = 4;
    }
    internal abstract double F(double time);
    internal abstract object Clone();

    public virtual void LoadFromXml(XmlDocument document, XmlNode node)
    {
        // The five parses share one try in order, so a missing or malformed attribute stops at
        // that point: earlier properties are already set and later ones keep their values. For
        // example, with no "timeoffset" attribute, Minimum, Maximum and Time load, while
        // TimeOffset and OffsetY stay as they were.
        try
        {
            Minimum = double.Parse(node.Attributes["minimum"].Value, CultureInfo.InvariantCulture);
            Maximum = double.Parse(node.Attributes["maximum"].Value, CultureInfo.InvariantCulture);
            Time = double.Parse(node.Attributes["time"].Value, CultureInfo.InvariantCulture);
            TimeOffset = double.Parse(node.Attributes["timeoffset"].Value, CultureInfo.InvariantCulture);
            OffsetY = double.Parse(node.Attributes["offsety"].Value, CultureInfo.InvariantCulture);
        }
        catch
        {
        }
    }
    public virtual void SaveToXml(XmlDocument document, XmlNode node, SaveOptions options = null)
    {
        // PropertyValue.LoadFromXml reads this "type" attribute to choose which subclass to
        // construct before loading. Every attribute is appended only when node.Attributes is
        // non-null, so a node without attributes gets none of them.
        var loadedValue = document.CreateAttribute("type");
        loadedValue.Value = ((int)Type).ToString(CultureInfo.InvariantCulture);
        if (node.Attributes != null)
        {
            node.Attributes.Append(loadedValue);
            loadedValue = document.CreateAttribute("minimum");
            loadedValue.Value = Minimum.ToString(CultureInfo.InvariantCulture);
            node.Attributes.Append(loadedValue);
            loadedValue = document.CreateAttribute("maximum");
            loadedValue.Value = Maximum.ToString(CultureInfo.InvariantCulture);
            node.Attributes.Append(loadedValue);
            loadedValue = document.CreateAttribute("time");
            loadedValue.Value = Time.ToString(CultureInfo.InvariantCulture);
            node.Attributes.Append(loadedValue);
            loadedValue = document.CreateAttribute("timeoffset");
            loadedValue.Value = TimeOffset.ToString(CultureInfo.InvariantCulture);
            node.Attributes.Append(loadedValue);
            loadedValue = document.CreateAttribute("offsety");
            loadedValue.Value = OffsetY.ToString(CultureInfo.InvariantCulture);
            node.Attributes.Append(loadedValue);
        }
    }

    /// <summary>
    /// This is negative when Maximum is below Minimum.
    /// </summary>
    public double Amplitude => Maximum - Minimum;

    internal double F_Normal(double x)
    {
        // Example: with Minimum 0, Maximum 10 and OffsetY 2, F = 0.5 gives 10*0.5+0+2 = 7, and F =
        // 0.9 gives 11, which is clamped to 10. If Maximum < Minimum, the second clamp wins and
        // Maximum is returned.
        double loadedValue = (Amplitude*F(x)) + Minimum + OffsetY;
        if (loadedValue < Minimum) loadedValue = Minimum;
        if (loadedValue > Maximum) loadedValue = Maximum;
        return loadedValue;
    }

    
    /// <summary>
    /// Event raised when a property has changed
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raise a property change event
    /// </summary>
    /// <param name="propertyName">Changed property name</param>
    public virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    object IAnimatableValueBase.Evaluate(TimeSpan t)
    {
        return Evaluate(t);
    }

    public void DeleteKeyFrame(IKeyFrameBase kf)
    {
        throw new NotSupportedException();
    }

    public void AddKeyFrame(IKeyFrameBase kf)
    {
        throw new NotSupportedException();
    }

    public bool Accepts(IKeyFrameBase kf)
    {
        return false;
    }
    public System.Collections.Generic.IEnumerable<KeyFrameDouble> KeyFrames { get; }

    /// <summary>
    /// This yields null rather than an empty sequence, so callers enumerating it must handle null.
    /// </summary>
    IEnumerable<IKeyFrameBase> IAnimatableValueBase.KeyFrames => null;

    public IKeyFrameBase GetLeftKey(TimeSpan timeSpan)
    {
        throw new NotSupportedException();
    }

    public IKeyFrameBase GetRightKey(TimeSpan timeSpan)
    {
        throw new NotSupportedException();
    }

    public double Evaluate(TimeSpan time)
    {
        // The curve runs in seconds, so 1500 ms is evaluated as F_Normal(1.5).
        return F_Normal(time.TotalSeconds);
    }
    public void AddKeyFrame(KeyFrameDouble keyFrame)
    {
        throw new NotSupportedException();
    }

    public void DeleteKeyFrame(KeyFrameDouble keyFrame)
    {
        throw new NotSupportedException();
    }
}
