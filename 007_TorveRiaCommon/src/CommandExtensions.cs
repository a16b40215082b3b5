/*
 * Lets parameterless commands be checked and run without passing an explicit null parameter.
 */
using System.Windows.Input;

namespace TorveRia.Common
{
    public static class CommandExtensions
    {
        public static bool CanExecute(this ICommand cmd)
        {
            return cmd.CanExecute(null);
        }

        public static void Execute(this ICommand cmd)
        {
            cmd.Execute(null);
        }
    }
}
