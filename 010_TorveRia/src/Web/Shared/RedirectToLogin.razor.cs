/*
 * Renders nothing. After its first render only, it sends the browser to "login" with a full
 * reload, so the server handles the request instead of client routing.
 */
namespace TorveRia.Web.Shared
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;

    [Authorize]
    public class RedirectToLogin : ComponentBase
    {
        [Inject] private NavigationManager Nav { get; set; }

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }

        protected override void OnAfterRender(bool firstRender)
        {
            if (firstRender) Nav.NavigateTo("login", forceLoad: true);
        }
    }
}
