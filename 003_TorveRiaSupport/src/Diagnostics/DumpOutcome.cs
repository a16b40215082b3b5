/*
 * Records one process's dump result; a null archive path means no archive was included.
 */
namespace TorveRia.Support.Diagnostics;

public sealed record DumpOutcome(int ProcessId, string? ArchivePath, string? Note)
{
	public bool Included => ArchivePath != null;

	public bool Missing { get; init; }
}
