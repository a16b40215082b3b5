using System;

namespace TorveRia.Triggers.Actions;

public interface ISetPropertyValueAction: IAction 
{
    /// <summary>The target (by PropertyId)</summary>
    Guid PropertyId { get; } 
}
