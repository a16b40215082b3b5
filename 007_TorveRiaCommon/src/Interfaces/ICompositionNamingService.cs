/*
 * Renames the composition with the given id, returning a string.
 */
namespace TorveRia.Common.Interfaces;

public interface ICompositionNamingService
{
	string RenameComposition(int compositionId, string name);

}
