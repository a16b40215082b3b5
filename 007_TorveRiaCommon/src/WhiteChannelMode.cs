/*
 * Sets how a fixture's white-type channel is rendered, each mode with a localized display name
 * from Resources.
 */
using TorveRia.Common.Properties;
using TorveRia.Common.Translate;

namespace TorveRia.Common;

/// <summary>How a white-type channel of a fixture is rendered.</summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum WhiteChannelMode
{
	/// <summary>
	/// Direct is 0, so default(WhiteChannelMode) and the not-found lookup result are both Direct.
	/// </summary>
	[LocalizedDescription("WhiteChannelMode_Direct", typeof(Resources))]
	Direct = 0,

	[LocalizedDescription("WhiteChannelMode_AverageRgb", typeof(Resources))]
	AverageRgb = 1,

	[LocalizedDescription("WhiteChannelMode_MinRgb", typeof(Resources))]
	MinRgb = 2,

	[LocalizedDescription("WhiteChannelMode_None", typeof(Resources))]
	None = 3
}
