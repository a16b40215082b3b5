/*
 * Declares async player operations: a check and a transfer of selected sections.
 */
using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions;

public interface IPlayerActions
{
    Task<object> CheckAsync(string playerId);
    Task<object> TransferAsync(string playerId, string[] sections, bool attachGuideLayers, bool ignoreWarnings);
}
