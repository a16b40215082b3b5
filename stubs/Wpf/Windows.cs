// Stand-in for WPF's System.Windows types that non-UI code touches (WPF runs on Windows only and has no package
// for this machine). No WPF application runs here: Application.Current stays null, nothing draws.
using System.Windows.Threading;

namespace System.Windows
{
    public enum Visibility
    {
        Visible = 0,
        Collapsed = 2,
    }

    /// <summary>The WPF application object; none exists in a headless run, so Current is null.</summary>
    public sealed class Application : DispatcherObject
    {
        private Application() { }

        public static Application? Current => null;

        public IReadOnlyList<Window> Windows { get; } = new List<Window>();
    }

    public class UIElement : DispatcherObject
    {
        public bool IsVisible { get; protected set; }
    }

    /// <summary>A window stand-in: it is never shown; closing it only marks it hidden.</summary>
    public class Window : Controls.Control
    {
        public bool? DialogResult { get; set; }

        public void Close() => IsVisible = false;
    }
}

namespace System.Windows.Controls
{
    /// <summary>Base of the window stand-in; there are no controls here.</summary>
    public class Control : UIElement
    {
    }
}

namespace System.Windows.Data
{
    public static class BindingOperations
    {
        /// <summary>No WPF binding reads collections here, so there is nothing to synchronise.</summary>
        public static void EnableCollectionSynchronization(System.Collections.IEnumerable collection, object lockObject)
        {
        }
    }
}

namespace System.Windows.Input
{
    public static class CommandManager
    {
        /// <summary>No WPF command bindings exist here to query CanExecute again.</summary>
        public static void InvalidateRequerySuggested()
        {
        }
    }
}

namespace System.Windows.Media
{
    public struct Color
    {
        public byte R { get; private set; }
        public byte G { get; private set; }
        public byte B { get; private set; }

        public static Color FromRgb(byte r, byte g, byte b) => new() { R = r, G = g, B = b };
    }
}
