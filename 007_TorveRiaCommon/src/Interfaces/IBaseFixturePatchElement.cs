using System.Collections.Generic;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// A patched fixture. StartUniverse together with StartAddress is where its DMX footprint begins;
/// LastAddress is where it ends.
/// </summary>
public interface IBaseFixturePatchElement : IBasePatchElement
{
	IBeamSettings BeamSettings { get; }
	IFixture Fixture { get; }
	string AddressInfo { get; }
	AddressUniverse LastAddress { get; }
	IEnumerable<IBaseFixturePatchElement> FixturePatches { get; }
	int StartUniverse { get; set; }
	int StartAddress { get; set; }
	double PointSize { get; set; }
	/// <summary>
	/// Builds the patch points that map the fixture onto the render surface.
	/// </summary>
	IEnumerable<IPatchPoint> CreatePatchPointsList();

	/// <summary>
	/// Sets the white channel rendering mode for a named channel.
	/// </summary>
	/// <param name="channelName">The channel name (e.g. "White", "Amber", "Lime").</param>
	/// <param name="mode">The white channel mode to apply.</param>
	/// <param name="index">Optional channel index for channels that appear multiple times.</param>
	void SetWhiteChannelMode(string channelName, WhiteChannelMode mode, int index = 0);

	/// <summary>
	/// Gets the white channel rendering mode for a named channel.
	/// </summary>
	/// <param name="channelName">The channel name.</param>
	/// <param name="index">Optional channel index for channels that appear multiple times.</param>
	/// <returns>The white channel mode, or <see cref="WhiteChannelMode.Direct"/> if not found.</returns>
	WhiteChannelMode GetWhiteChannelMode(string channelName, int index = 0);
}
