/*
 * Defines two enums: four transfer curve shapes and six output modes for setting a property value.
 */
using System.Xml.Serialization;
using TorveRia.Triggers.Actions.DynamicText;
using TorveRia.Triggers.Config;
using SmartAssembly.Attributes;

namespace TorveRia.Triggers.Actions;

[DoNotObfuscateType]
public enum TransferCurve
{
    Linear,
    Exponential,
    Logarithmic,
    SCurve
}

[DoNotObfuscateType]
public enum SetPropertyOutputType
{
    Input,
    Constant,
    Scaled,
    MapRange,
    Toggle,
    Pulse
}
