// Stand-in for the WPF shell's main window view model: there is no window here, only the panels'
// view-model state that the MCP tools read and change "as the UI does". Other pieces of this
// partial class sit in MainWindowViewModel.*.cs.
using Prism.Ioc;
using TorveRia.Common.Interfaces;
using TorveRiaWPFControls.ViewModel;

namespace LightStreamWPFControls.ViewModel
{
    public partial class MainWindowViewModel
    {
        private FixturePatchViewModel? _fixturePatchViewModel;

        /// <summary>The one main window of the program.</summary>
        public static MainWindowViewModel Instance { get; set; } = new MainWindowViewModel();

        /// <summary>The patch panel's device tree over the current project.</summary>
        public FixturePatchViewModel FixturePatchViewModel
            => _fixturePatchViewModel ??= new FixturePatchViewModel(
                () => ContainerLocator.Container?.Resolve<ICurrentLsProjectService>()?.CurrentProject);

        /// <summary>Opens a project document as the File menu does (the io service loads it and makes it current).</summary>
        public void OpenFile(System.Xml.XmlDocument document, string file)
            => ContainerLocator.Container.Resolve<IProjectIoService>().LoadAsync(document, file).ContinueWith(
                t => NLog.LogManager.GetCurrentClassLogger().Error(t.Exception, "Project {0} could not be opened", file),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
    }
}
