using System.Text.Json.Nodes;

namespace TorveRia.Support.Core;

/// <summary>Ответ инструмента: текст и его MIME-тип.</summary>
public sealed class RemoteToolResult
{
    private RemoteToolResult(string content, string mime)
    {
        Content = content;
        Mime = mime;
    }

    public string Content { get; }
    public string Mime { get; }

    public static RemoteToolResult Json(JsonNode node) => new(node.ToJsonString(JsonOut.Options), "application/json");
}
