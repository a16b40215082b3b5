namespace TorveRia.Triggers.Actions;

public interface IPlayMediaItemAction: IAction
{
    /// <summary>The media Name or Id</summary>
    string MediaIdOrHeader { get; } 
}
