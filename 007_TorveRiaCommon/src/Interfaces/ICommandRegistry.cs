using System.Windows.Input;

namespace TorveRia.Common.Interfaces;

/// <summary>
/// The indexer looks a command up by the key it was registered under. Call ContainsKey before using
/// the indexer when the key may be absent.
/// </summary>
public interface ICommandRegistry
{
    ICommand this[string key] { get; }
    /// <summary>
    /// Registers a command associated with the specified key.
    /// </summary>
    /// <param name="key">A unique string that identifies the command to associate with this key. Cannot be null or empty.</param>
    /// <param name="command">The command to associate with the specified key. Cannot be null.</param>
    void Register(string key, ICommand command);


	/// <summary>
	/// Determines whether the specified key exists in <c>Commands</c>.
	/// </summary>
	/// <param name="v">The key.</param>
	/// <returns><c>true</c> if exists.</returns>
	bool ContainsKey(string v);
}
