/*
 * Describes a report file, its process and dump ids, and each dump's outcome.
 */
namespace TorveRia.Support.Diagnostics;

public sealed record PreparedReport(string Path, IReadOnlyList<int> ProcessIds, IReadOnlyList<int> DumpIds, IReadOnlyList<DumpOutcome> Dumps, bool DumpOnly)
{
	public bool FromDisk { get; init; }
}
