namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>How the volumetric clouds are shaped.</summary>
public enum SceneCloudLook
{
    Layered,
    Puffy
}
