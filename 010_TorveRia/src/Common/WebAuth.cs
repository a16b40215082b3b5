/*
 * Declares three enums for web roles, session origins and QR token sources.
 */
using SmartAssembly.Attributes;

namespace TorveRia.Common;

[DoNotObfuscateType]
public enum WebRole
{
    Admin,
    Panel
}

[DoNotObfuscateType]
public enum WebSessionOrigin
{
    /// <summary>
    /// Being first, Unknown is the default value.
    /// </summary>
    Unknown,
    Password,
    QrCode
}

[DoNotObfuscateType]
public enum QrTokenSource
{
    Unknown,
    AppQr,
    AppBrowser,
    WebQr
}
