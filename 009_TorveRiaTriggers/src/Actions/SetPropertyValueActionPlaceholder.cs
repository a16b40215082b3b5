using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.PropertyValues;
using TorveRia.Common.Enums;

namespace TorveRia.Triggers.Actions;

/// <summary>Placeholder action that sets a target property.</summary>
///
///<param name="propertyId">The GUID of the target property.</param>
public sealed class SetPropertyValueActionPlaceholder(Guid propertyId) : ISetPropertyValueAction, INotifyPropertyChanged
{
    /// <summary>
    /// The output type for setting property values, determining how values are generated and transformed before being applied.
    /// </summary>
    private SetPropertyOutputType _outputType = SetPropertyOutputType.Scaled;

    /// <summary>
    /// The constant value to set when a constant output type is used, as a string representation of the desired value.
    /// </summary>
    private string _constantValue;

    /// <summary>
    /// The axis to use for scaling or mapping values if the output type is set to Scaled or Mapped, allowing for specific control over which input dimension drives the output value.
    /// </summary>
    private Vector2dComponent? _axis;

    /// <summary>
    /// The color channel to use for scaling or mapping values if the output type is set to Scaled or Mapped, allowing for specific control over which dimension of color drives the output value.
    /// </summary>
    private ColorChannel? _channel;

    /// <summary>
    /// The multiplier to apply to the propertys current value when the output type is set to Scaled, allowing for controlled adjustments of effect intensity.
    /// </summary>
    private double _scale = 1;

    /// <summary>
    ///  The minimum output value for scaling or mapping when the output type is set to Scaled or Mapped, defining the lower bound of the scaled range.
    /// </summary>
    private double? _outMin;

    /// <summary>
    ///  The maximum output value for scaling or mapping when the output type is set to Scaled or Mapped, defining the upper bound of the scaled range.
    /// </summary>
    private double? _outMax;

    /// <summary>
    /// The minimum input value for mapping when the output type is set to Mapped, defining how input values are interpolated into the output range.
    /// </summary>
    private double? _inMin;
    /// <summary>
    /// The maximum input value for mapping when the output type is set to Mapped, defining how input values are interpolated into the output range.
    /// </summary>
    private double? _inMax;

    /// <summary>
    /// Whether to invert the mapping when the output type is set to Mapped, allowing for reverse mapping from output to input.
    /// </summary>
    private bool _invert;

    /// <summary>
    /// The transfer curve applied to the normalized input when mapping (e.g., linear, exponential, logarithmic, S-curve).
    /// </summary>
    private TransferCurve _curve;

    /// <summary>
    /// The time in seconds over which to smooth changes to the property value, creating gradual transitions instead of instant jumps when the value is updated, for a more natural and visually appealing effect.
    /// </summary>
    private double _smoothingSeconds;

    /// <summary>
    /// The percent of the input range to treat as a dead zone when mapping.
    /// </summary>
    private double _deadzonePercent;

    /// <summary>
    /// The number of discrete steps to quantize the mapped output values into, allowing for controlled discrete increments or decrements rather than continuous changes, which can be useful for effects that require stepped transitions or specific value increments.
    /// </summary>
    private int _steps;

    /// <summary>
    /// If the value is controller button state, the duration in milliseconds to keep it applied after the button is released, allowing for tap behaviors where brief button presses still trigger a significant effect, even if the button state changes back to "not pressed" quickly.
    /// </summary>
    private int _pulseMs = 250;

    /// <summary>
    /// The value to set when the triggering condition is met, such as a button press, allowing for a custom on/off state for programmatic changes.
    /// </summary>
    private string _onValue;

    /// <summary>
    /// The value to set when the triggering condition is no longer met, such as a button release, allowing for a custom on/off state for programmatic changes.
    /// </summary>
    private string _offValue;

    /// <summary>
    /// The key identifier of the property value to set when this action is executed.
    /// </summary>
    private string _propertyKey;

    /// <summary>
    /// The flag identifier to set when the triggering condition is met, such as a controller button press, allowing for custom behaviors based on the triggers event context if desired.
    /// </summary>
    private string _flagId;

    /// <summary>
    /// The GUID of the target property.
    /// </summary>
    public Guid PropertyId { get; } = propertyId;

    /// <summary>
    /// Output-type policy (same semantics as the MIDI Set Value). Changing it re-renders <see cref="ISetPropertyValueAction.Info"/>,
    /// which is also the designer-table mode-cell text.
    /// </summary>
    [RefreshProperties(RefreshProperties.All)]
    public SetPropertyOutputType OutputType
    {
        // Every setter in this class raises PropertyChanged only on a real change, so bound
        // editors are not refreshed by no-op writes.
        get => _outputType;
        set
        {
            // RefreshProperties.All makes the designer re-read every property when this changes,
            // because the Info text it renders depends on it.
            if (_outputType!=value)
            {
                _outputType=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The constant value to set for a constant <see cref="OutputType"/>, as a string representation of the desired value.
    /// </summary>
    public string ConstantValue
    {
        get => _constantValue;
        set
        {
            if (_constantValue!=value)
            {
                _constantValue=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The axis to use for scaling or mapping values.
    /// </summary>
    public Vector2dComponent? Axis
    {
        get => _axis;
        set
        {
            if (_axis!=value)
            {
                _axis=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The color channel to use for scaling or mapping values.
    /// </summary>
    public ColorChannel? Channel
    {
        get => _channel;
        set
        {
            if (_channel!=value)
            {
                _channel=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The multiplier to apply to the propertys current value when the output type is set to <see cref="SetPropertyOutputType.Scaled"/> , allowing for controlled adjustments of effect intensity.
    /// </summary>
    public double Scale
    {
        get => _scale;
        set
        {
            // double.Epsilon is the smallest positive double, so any actual change passes.
            // Assigning NaN is ignored, because the difference is NaN and the comparison is false.
            if (Math.Abs(_scale-value) > double.Epsilon)
            {
                _scale=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The minimum output value for scaling or mapping when the output type is set to <see cref="SetPropertyOutputType.Scaled" /> or <see cref="SetPropertyOutputType.Mapped" />, defining the lower bound of the scaled range.
    /// </summary>
    public double? OutMin
    {
        get => _outMin;
        set
        {
            if (_outMin!=value)
            {
                _outMin=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The maximum output value for scaling or mapping when the output type is set to <see cref="SetPropertyOutputType.Mapped" />, defining how input values are interpolated into the output range.
    /// </summary>
    public double? OutMax
    {
        get => _outMax;
        set
        {
            if (_outMax!=value)
            {
                _outMax=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The minimum input value for mapping when the output type is set to <see cref="SetPropertyOutputType.Mapped" />, defining how input values are interpolated into the output range.
    /// </summary>
    public double? InMin
    {
        get => _inMin;
        set
        {
            if (_inMin!=value)
            {
                _inMin=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The maximum input value for mapping when the output type is set to <see cref="SetPropertyOutputType.Mapped" />, defining how input values are interpolated into the output range.
    /// </summary>
    public double? InMax
    {
        get => _inMax;
        set
        {
            if (_inMax!=value)
            {
                _inMax=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Whether to invert the mapping when the output type is set to <see cref="SetPropertyOutputType.Mapped" />, allowing for reverse mapping from output to input.
    /// </summary>
    public bool Invert
    {
        get => _invert;
        set
        {
            if (_invert!=value)
            {
                _invert=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The transfer curve applied to the normalized input when mapping (e.g., linear, exponential, logarithmic, S-curve).
    /// </summary>
    public TransferCurve Curve
    {
        get => _curve;
        set
        {
            if (_curve!=value)
            {
                _curve=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The time in seconds over which to smooth changes to the property value, creating gradual transitions instead of instant jumps when the value is updated, for a more natural and visually appealing effect.
    /// </summary>
    public double SmoothingSeconds
    {
        get => _smoothingSeconds;
        set
        {
            // Same rule as Scale: any real change is stored, and NaN is ignored.
            if (Math.Abs(_smoothingSeconds-value) > double.Epsilon)
            {
                _smoothingSeconds=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The percent of the input range to treat as a dead zone when mapping.
    /// </summary>
    public double DeadzonePercent
    {
        get => _deadzonePercent;
        set
        {
            // Stored as given. The 0–20 clamp is applied only when the value is shaped in
            // MapRangeShaper.
            if (Math.Abs(_deadzonePercent-value) > double.Epsilon)
            {
                _deadzonePercent=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The number of discrete steps to quantize the mapped output values into, allowing for controlled discrete increments or decrements rather than continuous changes, which can be useful for effects that require stepped transitions or specific value increments.
    /// </summary>
    public int Steps
    {
        get => _steps;
        set
        {
            // Values below 2 mean no quantizing when passed to MapRangeShaper.
            if (_steps!=value)
            {
                _steps=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// If the value is controller button state, the duration in milliseconds to keep it applied after the button is released, allowing for tap behaviors where brief button presses still trigger a significant effect, even if the button state changes back to "not pressed" quickly.
    /// </summary>
    public int PulseMs
    {
        get => _pulseMs;
        set
        {
            if (_pulseMs!=value)
            {
                _pulseMs=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The value to set when the triggering condition is met, such as a button press, allowing for a custom on/off state for programmatic changes.
    /// </summary>
    public string OnValue
    {
        get => _onValue;
        set
        {
            if (_onValue!=value)
            {
                _onValue=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The value to set when the triggering condition is no longer met, such as a button release, allowing for a custom on/off state for programmatic changes.
    /// </summary>
    public string OffValue
    {
        get => _offValue;
        set
        {
            if (_offValue!=value)
            {
                _offValue=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The key identifier of the property value to set when this action is executed.
    /// </summary>
    public string PropertyKey
    {
        get => _propertyKey;
        set
        {
            if (_propertyKey!=value)
            {
                _propertyKey=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// The flag identifier to set when the triggering condition is met, such as a button press, allowing for custom behaviors based on the triggers event context if desired.
    /// </summary>
    public string FlagId
    {
        get => _flagId;
        set
        {
            if (_flagId!=value)
            {
                _flagId=value;
                OnPropertyChanged();
            }
        }
    }

    /// <summary>
    /// Executes the asynchronous action for this placeholder.
    /// </summary>
    /// <param name="ignored">An optional trigger event context (ignored in this placeholder).</param>
    /// <param name="ignored2">The cancellation token to observe while waiting for the task to complete (ignored in this placeholder).</param>
    /// <returns>Completed task.</returns>
    public ValueTask ExecuteAsync(ITriggerEvent ignored, CancellationToken ignored2)=>ValueTask.CompletedTask;
    /// <summary>
    /// Only the property id is written. The output settings are not part of this string.
    /// </summary>
    public string Serialize()=>$"prop:{PropertyId}";
    public object Clone()
    {
        // The initializer goes through the setters, which notify nobody, because the new instance
        // has no subscribers yet.
        var action=new SetPropertyValueActionPlaceholder(PropertyId)
        {
            OutputType=OutputType,
            ConstantValue=ConstantValue,
            Axis=Axis,
            Channel=Channel,
            Scale=Scale,
            OutMin=OutMin,
            OutMax=OutMax,
            InMin=InMin,
            InMax=InMax,
            Invert=Invert,
            Curve=Curve,
            SmoothingSeconds=SmoothingSeconds,
            DeadzonePercent=DeadzonePercent,
            Steps=Steps,
            PulseMs=PulseMs,
            OnValue=OnValue,
            OffValue=OffValue,
            PropertyKey=PropertyKey,
            FlagId=FlagId
        };
        return action;
    }
    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string name=null)=>
        PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
}
