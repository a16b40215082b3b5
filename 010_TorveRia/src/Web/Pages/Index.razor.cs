using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace TorveRia.Web.Pages;

/// <summary>Bare / has no content of its own and redirects to /trigger-ui, so a
/// remembered address keeps working.</summary>
[Authorize]
[Route("/")]
public partial class Index : ComponentBase
{
    [Inject]
    NavigationManager Nav { get; set; } = null!;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
    }

    /// <summary>
    /// Navigation waits until after the first render, when the navigation manager can act on the
    /// client.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (firstRender)
        {
            // The redirect does not force a full page load and does not replace the history entry.
            Nav.NavigateTo("/trigger-ui", false, false);
        }
    }
}
