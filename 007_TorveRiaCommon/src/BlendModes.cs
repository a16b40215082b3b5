/*
 * Lists the layer blend modes, each tied by a LocalizedDescription attribute to a Resources key
 * for its display name. Values are explicit and sparse: 0, 10 and 20 for the first three, a run
 * from 31 to 40, 100 to 114 for the rest, and 50 to 80 for the masks. Because every number is
 * fixed, moving a member changes nothing, but renumbering one changes what a held integer means.
 */
using TorveRia.Common.Properties;
using TorveRia.Common.Translate;

namespace TorveRia.Common;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum BlendModes
{
	[LocalizedDescription("BlendModes_Normal", typeof(Resources))]
	Normal = 0,

	[LocalizedDescription("BlendModes_Multiply", typeof(Resources))]
	Multiply = 10,

	[LocalizedDescription("BlendModes_Overlay", typeof(Resources))]
	Overlay = 20,

	/// <summary>
	/// Numbering jumps from 20 to 31 here, then rises by one through HardMix at 40.
	/// </summary>
	[LocalizedDescription("BlendModes_Difference", typeof(Resources))]
	Difference = 31,

	[LocalizedDescription("BlendModes_Screen", typeof(Resources))]
	Screen = 32,

	[LocalizedDescription("BlendModes_Lighten", typeof(Resources))]
	Lighten = 33,

	[LocalizedDescription("BlendModes_ColorBurn", typeof(Resources))]
	ColorBurn = 34,

	[LocalizedDescription("BlendModes_ColorDodge", typeof(Resources))]
	ColorDodge = 35,

	[LocalizedDescription("BlendModes_VividLight", typeof(Resources))]
	VividLight = 36,

	[LocalizedDescription("BlendModes_LinearLight", typeof(Resources))]
	LinearLight = 37,

	[LocalizedDescription("BlendModes_LinearBurn", typeof(Resources))]
	LinearBurn = 38,

	[LocalizedDescription("BlendModes_LinearDodge", typeof(Resources))]
	LinearDodge = 39,

	[LocalizedDescription("BlendModes_HardMix", typeof(Resources))]
	HardMix = 40,

	/// <summary>
	/// The second run starts at 100 and counts up by one to LighterColor at 114.
	/// </summary>
	[LocalizedDescription("BlendModes_Dissolve", typeof(Resources))]
	Dissolve = 100,

	[LocalizedDescription("BlendModes_Darken", typeof(Resources))]
	Darken = 101,

	[LocalizedDescription("BlendModes_DarkerColor", typeof(Resources))]
	DarkerColor = 102,

	[LocalizedDescription("BlendModes_Add", typeof(Resources))]
	Add = 103,

	[LocalizedDescription("BlendModes_SoftLight", typeof(Resources))]
	SoftLight = 104,

	[LocalizedDescription("BlendModes_HardLight", typeof(Resources))]
	HardLight = 105,

	[LocalizedDescription("BlendModes_PinLight", typeof(Resources))]
	PinLight = 106,

	[LocalizedDescription("BlendModes_Exclusion", typeof(Resources))]
	Exclusion = 107,

	[LocalizedDescription("BlendModes_Subtract", typeof(Resources))]
	Subtract = 108,

	[LocalizedDescription("BlendModes_Divide", typeof(Resources))]
	Divide = 109,

	[LocalizedDescription("BlendModes_Hue", typeof(Resources))]
	Hue = 110,

	[LocalizedDescription("BlendModes_Saturation", typeof(Resources))]
	Saturation = 111,

	[LocalizedDescription("BlendModes_Color", typeof(Resources))]
	Color = 112,

	[LocalizedDescription("BlendModes_Luminosity", typeof(Resources))]
	Luminosity = 113,

	[LocalizedDescription("BlendModes_LighterColor", typeof(Resources))]
	LighterColor = 114,

	/// <summary>
	/// Member name and resource key differ: Mask uses the AlphaMask key. Enum.GetValues sorts by
	/// value, so the four mask modes come between HardMix and Dissolve there, not last as declared.
	/// </summary>
	[LocalizedDescription("BlendModes_AlphaMask", typeof(Resources))]
	Mask = 50,

	/// <summary>
	/// MaskInverse takes its display name from the AlphaMaskInv key.
	/// </summary>
	[LocalizedDescription("BlendModes_AlphaMaskInv", typeof(Resources))]
	MaskInverse = 60,

	[LocalizedDescription("BlendModes_LumaMask", typeof(Resources))]
	LumaMask = 70,

	[LocalizedDescription("BlendModes_LumaMaskInv", typeof(Resources))]
	LumaMaskInverse = 80
}
