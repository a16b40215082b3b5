namespace TorveRia.Common
{
	/// <summary>
	/// Pairs a relay command with a runtime parameter for undo/redo history.
	/// </summary>
	public class ParameterRelayCommand
	{
		/// <summary>
		/// Gets the parameter present.
		/// </summary>
		public object? Parameter { get; }
		/// <summary>
		/// Gets the command.
		/// </summary>
		public RelayCommand Command { get; }


		/// <summary>
		/// Initializes a command history entry with its parameter.
		/// </summary>
		public ParameterRelayCommand(RelayCommand command, object? parameter)
		{
			Command = command;
			Parameter = parameter;
			this.Command = command;
		}


		/// <summary>
		/// Executes the command.
		/// </summary>
		public void Execute()
		{
			// The same captured parameter is passed to both Execute and UnExecute, so an undo
			// replays the arguments of the original call.
			this.Command?.Execute(this.Parameter);
		}



		/// <summary>
		/// Undoes the command.
		/// </summary>
		public void UnExecute()
		{
			this.Command?.UnExecute(this.Parameter);
		}
	}
}
