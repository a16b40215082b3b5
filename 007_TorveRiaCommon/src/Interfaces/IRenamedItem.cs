namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Marks a model that can be renamed in place from a tree item (double-click or F2).
    /// The view switches to an inline editor while <see cref="IsRenaming"/> is true.
    /// </summary>
    public interface IRenamedItem : INamedObject
    {
        /// <summary>Switches the item into inline rename mode.</summary>
        RelayCommand BeginRenameCommand { get; }

        /// <summary>True while the inline editor is shown.</summary>
        bool IsRenaming { get; set; }
    }
}
