namespace TorveRia.Common.Enums.Graphics;

/// <summary>
/// Shape of the bloom spread. Standard is the regular soft glow; Streaks adds
/// four slanted lens-ghost sheets that shift as the light pans across the frame;
/// Anamorphic adds a horizontal lens flare along one or more bands.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum BloomShape
{
	/// <summary>Soft, even glow — no extra spread layer.</summary>
	Standard,
	/// <summary>Soft glow plus four slanted lens-ghost sheets moving with the view.</summary>
	Streaks,
	/// <summary>Soft glow plus a horizontal anamorphic lens flare.</summary>
	Anamorphic,
	/// <summary>Soft glow plus spiked starburst points — movinghead and video projectors.</summary>
	Snowflake
}
