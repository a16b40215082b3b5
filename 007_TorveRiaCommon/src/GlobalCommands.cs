/*
 * Creates one static CommandsManager when the class is first used and forwards Undo, Redo and
 * Clear to it, so every caller works on that single instance.
 */
namespace TorveRia.Common
{
    public static class GlobalCommands
    {
        public static CommandsManager CommandsManager { get; }

        static GlobalCommands()
        {
            CommandsManager = new CommandsManager();
        }

        public static void Undo()
        {
            CommandsManager.Undo();
        }

        public static void Redo()
        {
            CommandsManager.Redo();
        }

        public static void Clear()
        {
            CommandsManager.Clear();
        }
    }
}
