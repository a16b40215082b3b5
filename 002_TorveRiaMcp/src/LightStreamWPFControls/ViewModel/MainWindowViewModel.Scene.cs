namespace LightStreamWPFControls.ViewModel
{
    public partial class MainWindowViewModel
    {
        /// <summary>Counts the refreshes of the Environment tab (the WPF panel re-reads the settings on each).</summary>
        public int EnvironmentPanelRevision { get; private set; }

        /// <summary>The Environment tab shows the project's environment settings again after a change from outside.</summary>
        public void RefreshEnvironmentPanel() => EnvironmentPanelRevision++;
    }
}
