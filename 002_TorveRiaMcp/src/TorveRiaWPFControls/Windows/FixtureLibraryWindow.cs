// Stand-in for the WPF Fixture Library window: there are no windows here, so it is never open; the
// type exists for the check that refuses library edits while the window holds an unsaved copy.
namespace TorveRiaWPFControls.Windows
{
    public class FixtureLibraryWindow : System.Windows.Window
    {
    }
}
