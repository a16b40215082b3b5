namespace TorveRia.Web.Pages
{
    public partial class TriggerUI
    {
    }
}
