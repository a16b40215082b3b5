/*
 * One verification result: a severity defaulting to "warning", a code, a message, and the element
 * and device ids it concerns, all empty rather than null by default.
 */
using System.Collections.Generic;

namespace TorveRia.Mcp.Rules;

public sealed class VerifyFinding
{
    public string Severity { get; init; } = "warning";
    public string Code { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public IReadOnlyList<string> ElementGuids { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> DeviceIds { get; init; } = System.Array.Empty<string>();
}
