/*
 * An ICommand with a name and an UnExecute that takes a parameter object.
 */
using System;
using System.Windows.Input;

namespace TorveRia.Common.Interfaces
{
    public interface IUndoCommand : ICommand, IDisposable
    {
        string CommandName { get; set; }

        void UnExecute(object parameter);
    }
}
