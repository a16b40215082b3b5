using TorveRia.Common.Interfaces;
using System;


namespace TorveRia.Common
{
    public class CommandItem : EventArgs , IDisposable
    {
        public DateTime TimeStamp { get; set; }
        public IUndoCommand Command { get; set; }
        private readonly string _cmdText;
        private readonly object _parm;

        public override string ToString() =>_cmdText;

        public string Name {
            get
            {
                return _cmdText;
            }
        }

        /// <summary>
        /// The name and timestamp are taken at construction, so a later rename of the command does
        /// not change this item's text.
        /// </summary>
        public CommandItem(GlobalUndoRelayCommand rcmd, object parm)
        {
            _parm = parm;
            Command = rcmd;
            // The command reports its own name.
            _cmdText = rcmd.CommandName;
            TimeStamp = DateTime.Now;
        }

        /// <summary>
        /// Runs this item's command.
        /// </summary>
        public void Execute()
        {
            Command.Execute(_parm);
        }

        /// <summary>
        /// Undo passes the same parameter that Execute got, so the command reverses the exact call
        /// it recorded.
        /// </summary>
        public void Undo()
        {
            Command.UnExecute(_parm);
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Release the command as the item leaves the history.
            Command?.Dispose();
        }
    }
}
