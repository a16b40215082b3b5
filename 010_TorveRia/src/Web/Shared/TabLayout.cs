/*
 * Blazor layout that requires an authorised user and wraps each page body in an ls-app container.
 * Panel-role users get an extra class and no tab header.
 */
using TorveRia.Web.Services;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Routing;

namespace TorveRia.Web.Shared;

[Authorize]
public class TabLayout : LayoutComponentBase
{
    private bool _panel;

    [CascadingParameter]
    private Task<AuthenticationState>? AuthState { get; set; }

    protected override async Task OnParametersSetAsync()
    {
        // Evaluated on every parameter set. Without a cascaded authentication state the user
        // counts as not panel.
        _panel = AuthState != null && WebSessionAuth.IsPanel((await AuthState).User);
    }

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        // For non-panel users the null concatenates as empty, leaving the class "ls-app " with a
        // trailing space.
        __builder.AddAttribute(1, "class", "ls-app " + (_panel ? "ls-panel-role" : null));

        if (!_panel)
        {
            __builder.OpenComponent<TabHeader>(2);
            __builder.CloseComponent();
        }

        __builder.OpenElement(3, "div");
        __builder.AddAttribute(4, "class", "ls-main");
        __builder.AddContent(5, Body);

        __builder.CloseElement();
        __builder.CloseElement();
    }
}
