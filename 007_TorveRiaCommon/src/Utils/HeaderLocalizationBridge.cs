using System;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Hook through which the owner decides whether a header value is a stale
    /// localization of another; by default nothing is stale.
    /// </summary>
    public static class HeaderLocalizationBridge
    {
        /// <summary>
        /// Takes two header values and answers whether one is a stale localization; replaceable by
        /// the owner.
        /// </summary>
        public static Func<string, string, bool> IsStaleLocalizationOf { get; set; } = (_, _) => false;
    }
}
