/*
 * Chooses broadcast or unicast Art-Net addressing; Broadcast is 0, the default.
 */
namespace TorveRia.Common.Enums;

[SmartAssembly.Attributes.DoNotObfuscateType]
public enum ArtNetInSendReceiveType
{
    Broadcast,
    Unicast
}
