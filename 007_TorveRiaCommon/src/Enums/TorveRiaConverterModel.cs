/*
 * Identifies the converter hardware model; Description holds the text users see.
 */
namespace TorveRia.Common.Enums;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum TorveRiaConverterModel
{
	/// <summary>
	/// Custom is 0, so an unset converter model reads as Custom.
	/// </summary>
	[System.ComponentModel.Description("Custom Converter")]
	Custom = 0,
	[System.ComponentModel.Description("Converter 2")]
	Converter2 = 1,
	[System.ComponentModel.Description("Converter 6")]
	Converter6 = 2,
	[System.ComponentModel.Description("Converter 8 LITE")]
	Converter8Lite = 3
}
