using TorveRia.Mcp.Permissions;
using System;

namespace TorveRia.Mcp.Rules
{
    /// <summary>
    /// Pure validation and clamping for the history tools.
    /// </summary>
    public static class HistoryRules
    {
        public const int MaxSteps = 50;
        public const int MaxListed = 300;
        public const int DefaultListed = 30;

        /// <summary>Returns <paramref name="steps"/> or throws <see cref="McpToolException"/> when it is out of range.</summary>
        public static int ValidateSteps(int steps)
        {
            // Inclusive range 1..50.
            if (steps < 1 || steps > MaxSteps)
                throw new McpToolException($"steps must be within 1..{MaxSteps}, got {steps}.");
            return steps;
        }

        /// <summary>The most rows <c>list_history</c> may return. Zero or negative falls back to <see cref="DefaultListed"/>.</summary>
        public static int ClampListed(int limit) =>
            limit > 0 ? Math.Min(limit, MaxListed) : DefaultListed;
    }
}
