using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces.Remote;

namespace TorveRia.Support.Core;

/// <summary>A remote control tool: name, access level, schema, consent text and invocation.</summary>
public interface IRemoteTool
{
    string Name { get; }
    string Description { get; }
    string Scope { get; }
    RemoteAccessLevel Level { get; }
    JsonObject Schema { get; }
    /// <summary>
    /// Returns the text shown to the user when asking consent for this call with these arguments.
    /// </summary>
    string ConsentDetails(JsonElement args);
    Task<RemoteToolResult> InvokeAsync(JsonElement args, RemoteToolContext ctx, CancellationToken ct);
}
