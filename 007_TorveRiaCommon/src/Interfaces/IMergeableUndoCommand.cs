/*
 * An undo command that may absorb the previous command; the result tells whether it did.
 */
namespace TorveRia.Common.Interfaces
{
    public interface IMergeableUndoCommand
    {
        bool TryAbsorb(GlobalUndoRelayCommand previous);
    }
}
