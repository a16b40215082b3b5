/*
 * Declares four empty marker attributes that carry no data.
 */
namespace SmartAssembly.Attributes;

/// <summary>
/// Each can go on any target and is not inherited by derived types.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
public sealed class DoNotObfuscateAttribute : System.Attribute
{
}

[System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
public sealed class DoNotPruneAttribute : System.Attribute
{
}

[System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
public sealed class DoNotObfuscateTypeAttribute : System.Attribute
{
}

[System.AttributeUsage(System.AttributeTargets.All, Inherited = false)]
public sealed class ObfuscateControlFlowAttribute : System.Attribute
{
}
