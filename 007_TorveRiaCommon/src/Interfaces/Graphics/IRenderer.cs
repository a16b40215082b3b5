namespace TorveRia.Common.Interfaces.Graphics;

/// <summary>Draws one kind of scene item as a billboard.</summary>
public interface IRenderer<in T, in TArgs>
{
    void RenderBillboard(T item, TArgs args);
}

/// <summary>A spotlight fixture as the billboard renderer sees it.</summary>
public interface ISpotlightLight
{
}

/// <summary>A wallwasher fixture as the billboard renderer sees it.</summary>
public interface IWallwasherLight
{
}

/// <summary>Per-draw arguments of a billboard render.</summary>
public interface IRenderBillboardArgs
{
}
