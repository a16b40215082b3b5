namespace TorveRia.Mcp.Actions;

public interface IPatchActions
{
    // Batch create of new fixtures; groupId/groupName optionally assign them to a fixture group.
    object AddFixturesBatch(PatchItemSpec[] items, string portId, string groupId, string groupName);
    // Grid layout of new fixtures from origin, step, rows, cols and kind.
    object LayoutGrid(int rows, int cols, double[] originXy, double[] stepXy, string kind,
        string fixtureRef, int? pixelCount, double? splineLength, string orientation, string namePattern,
        string portId, string groupId, string groupName);
    /// <summary>
    /// dx and dy are relative offsets, not absolute positions.
    /// </summary>
    object MoveFixtures(string[] elementGuids, double dx, double dy);
    // Per-element shape update; only the provided geometry fields are overwritten.
    object SetFixtureGeometry(string elementGuid, GeometrySpec geometry);
    // Batch update of spline settings.
    object UpdateSplines(string[] elementGuids, SplineSettingsSpec spec);
    /// <summary>
    /// insertIndex sets where the fixtures go in the port's fixture list.
    /// </summary>
    object MoveFixturesToPort(string[] elementGuids, string portId, int? insertIndex);
    /// <summary>
    /// universe and address are each optional.
    /// </summary>
    object SetAddress(string[] elementGuids, int? universe, int? address);

    /// <summary>Rebuild a port's fixture list into DMX address order and fill in missing
    /// addresses.</summary>
    object AutopatchPort(string portId);
}
