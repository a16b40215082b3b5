// Stand-in for the WPF start window (recent projects, new/open): there are no windows here, so none
// is ever open; the type exists for the code that closes it after a project is opened.
namespace LightStreamWPFControls.Windows
{
    public class WelcomeScreen : System.Windows.Window
    {
        public bool IsModal { get; set; }
    }
}
