/*
 * Which part of a screen source is selected: none, source or target.
 */
namespace TorveRia.Common.Interfaces
{
    public enum ScreenSourceSelectionMode
    {
        None,
        Source,
        Target
    }
}
