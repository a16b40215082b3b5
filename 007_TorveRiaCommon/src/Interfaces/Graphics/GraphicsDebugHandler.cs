/*
 * Severity levels from High to Notification, and the callback that reports a severity, an integer
 * id and a message.
 */
namespace TorveRia.Common.Interfaces.Graphics
{
    public enum GraphicsDebugSeverity
    {
        High,
        Medium,
        Low,
        Notification
    }

    public delegate void GraphicsDebugHandler(GraphicsDebugSeverity severity, int id, string message);
}
