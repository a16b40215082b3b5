
namespace TorveRia.Common.Interfaces
{
    /// <summary>
    /// Anything carrying a display header.
    /// </summary>
    public interface INamedObject
    {
        /// <summary>
        ///     Header of element
        /// </summary>
        public string Header { get; set; }
    }
}
