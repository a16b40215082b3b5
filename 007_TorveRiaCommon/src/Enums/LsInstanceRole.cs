namespace TorveRia.Common.Enums;

/// <summary>
/// Role this TorveRia instance plays on the LAN.
/// Persisted in ProjectConfig.json. Flipping requires an app restart.
/// </summary>
[SmartAssembly.Attributes.DoNotObfuscateType]
public enum LsInstanceRole
{
	/// <summary>
	/// Normal desktop instance. No peer detection, no auto-adopt; the legacy Players panel
	/// drives every remote TorveRia Player.
	/// </summary>
	Standalone,

	/// <summary>
	/// This instance actively pushes the project's look to peers and supervises them
	/// (heartbeat + auto-restart). Use when this machine runs the show.
	/// </summary>
	Master,

	/// <summary>
	/// Headless client mirroring whichever master it locks onto. Auto-adopts the project
	/// pushed by a Master. UI is read-only; use the controller surface for actions.
	/// </summary>
	Console
}
