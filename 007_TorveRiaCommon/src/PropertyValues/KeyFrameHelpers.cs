/*
 * Creates the right key type for a given value type through a lookup table. Each entry builds a
 * key with a parent, a time and a boxed value. IsSupported lets callers check a type before
 * asking. CreateForType throws for types that are not in the table.
 */
using TorveRia.Common.Interfaces;
using OpenTK.Mathematics;
using System;
using System.Collections.Generic;

namespace TorveRia.Common.PropertyValues;

public static class KeyFrameHelpers
{
    /// <summary>
    /// Lookups use the exact runtime Type, so subclasses and other numeric types do not match. Each
    /// entry unboxes with a cast, so passing a boxed int for typeof(double) throws
    /// InvalidCastException.
    /// </summary>
    private static readonly Dictionary<Type,
        Func<IAnimatableValueBase, TimeSpan, object, IKeyFrameBase>> _ctors = new()
        {
            [typeof(bool)] = (sp, t, v) => new KeyFrameBool(sp, t, (bool)v),
            [typeof(double)] = (sp, t, v) => new KeyFrameDouble(sp, t, (double)v),
            [typeof(Vector2d)] = (sp, t, v) => new KeyFrameVector2d(sp, t, (Vector2d)v),
            [typeof(Vector3d)] = (sp, t, v) => new KeyFrameVector3d(sp, t, (Vector3d)v),
            [typeof(Vector4)] = (sp, t, v) => new KeyFrameVector4(sp, t, (Vector4)v),
            [typeof(string)] = (sp, t, v) => new KeyFrameString(sp, t, (string)v),
            [typeof(int)] = (sp, t, v) => new KeyFrameInt(sp, t, (int)v),
            [typeof(GradientKeyValue)] = (sp, t, v) => new KeyFrameGradient(sp, t, (GradientKeyValue)v),
        };

    public static bool IsSupported(Type valueType) => _ctors.ContainsKey(valueType);

    public static IKeyFrameBase CreateForType(
            Type valueType,
            IAnimatableValueBase spline,
            TimeSpan time,
            object value)
    {
        // An unregistered type throws NotSupportedException instead of returning null.
        if (!_ctors.TryGetValue(valueType, out var ctor))
            throw new NotSupportedException("KeyFrame for " + valueType.Name + " not registered");
        return ctor(spline, time, value);
    }
}
