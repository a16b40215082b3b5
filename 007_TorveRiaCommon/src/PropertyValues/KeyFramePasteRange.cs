/*
 * Checks whether copied keys fall within a property's value limits before a paste. It uses the
 * property's own limit check when it has one. Otherwise it uses built-in min/max checks for number
 * and 2D/3D vector properties, with a small relative tolerance. An empty key list fails. A null
 * property, or a key whose type does not match, passes.
 */
using System;
using System.Collections.Generic;
using OpenTK.Mathematics;

namespace TorveRia.Common.PropertyValues;

public static class KeyFramePasteRange
{
    /// <summary>
    /// The tolerance is relative. It is scaled by the value's size in InRange, so large values get
    /// a proportionally wider margin.
    /// </summary>
    private const double Tolerance = 1e-09;

    public static bool FitsAll(
        IPropertyValueBase? property,
        IReadOnlyList<IKeyFrameBase>? keyFrames)
    {
        // An empty list fails here, while a null property then passes every key.
        if (keyFrames == null || keyFrames.Count == 0)
            return false;
        if (property == null)
            return true;

        foreach (IKeyFrameBase keyFrame in keyFrames)
        {
            if (keyFrame == null || !Fits(property, keyFrame))
                return false;
        }

        return true;
    }

    public static bool Fits(IPropertyValueBase? property, IKeyFrameBase? keyFrame)
    {
        if (keyFrame == null)
            return false;

        // Case order matters: a property that implements IKeyFrameValueLimits uses its own check
        // even if it is also one of the concrete types below. A key of the wrong value type breaks
        // out and reaches the final return true.
        switch (property)
        {
            case null:
                return true;

            case IKeyFrameValueLimits limits:
                return limits.Fits(keyFrame);

            case DoublePropertyValue doubleValue:
                if (keyFrame is not IKeyFrame<double> doubleFrame)
                    break;
                // && binds tighter than ||, so this passes when the property is unlimited or when
                // every component is in range.
                return doubleValue.IsUnlimited
                    || InRange(doubleFrame.Value, doubleValue.Minimum, doubleValue.Maximum);

            case Vector2dPropertyValue vectorValue:
                if (keyFrame is not IKeyFrame<Vector2d> vectorFrame)
                    break;
                return vectorValue.IsUnlimited
                    || InRange(vectorFrame.Value.X, vectorValue.Minimum.X, vectorValue.Maximum.X)
                    && InRange(vectorFrame.Value.Y, vectorValue.Minimum.Y, vectorValue.Maximum.Y);

            case Vector3dPropertyValue vector3Value:
                if (keyFrame is not IKeyFrame<Vector3d> vector3Frame)
                    break;
                return vector3Value.IsUnlimited
                    || InRange(vector3Frame.Value.X, vector3Value.Minimum.X, vector3Value.Maximum.X)
                    && InRange(vector3Frame.Value.Y, vector3Value.Minimum.Y, vector3Value.Maximum.Y)
                    && InRange(vector3Frame.Value.Z, vector3Value.Minimum.Z, vector3Value.Maximum.Z);
        }

        return true;
    }

    /// <summary>
    /// NaN always fails. Reversed bounds are swapped, so min 5 and max 1 still accept 3.
    /// </summary>
    private static bool InRange(double value, double min, double max)
    {
        if (double.IsNaN(value))
            return false;
        if (min > max)
            (min, max) = (max, min);

        // For a value of 1000, eps is 1e-6, so a maximum of 1000 still accepts 1000.0000005.
        double eps = Tolerance * Math.Max(1.0, Math.Abs(value));
        return value >= min - eps && value <= max + eps;
    }
}
