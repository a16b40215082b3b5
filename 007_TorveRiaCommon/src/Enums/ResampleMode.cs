/*
 * Picks the resample algorithm, each option with a localized name from Resources.
 */
using TorveRia.Common.Attributes;
using TorveRia.Common.Properties;

namespace TorveRia.Common.Enums;

/// <summary>Resample algorithm used on AlwaysFit=NO compositions.</summary>
public enum ResampleMode
{
	[LocalizedDescription("Resample_Automatic", typeof(Resources))]
	Automatic,

	/// <summary>
	/// NearestNeighbor is 10, not 1, so integer comparisons must use 10.
	/// </summary>
	[LocalizedDescription("Resample_NearestNeighborHardEdges", typeof(Resources))]
	NearestNeighbor = 10
}
