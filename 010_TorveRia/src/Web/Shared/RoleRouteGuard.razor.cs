/*
 * Rechecks on every parameter change whether the current user may see the routed page, and renders
 * its content only after that check has finished and passed.
 */
using Microsoft.AspNetCore.Authorization;

namespace TorveRia.Web.Shared
{
    using TorveRia.Web.Services;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Authorization;
    using System;
    using System.Reflection;
    using System.Threading.Tasks;

    /// <summary>
    /// Keeps panel sessions on the pages open to them (<see cref="IsOpenToPanel"/>)
    /// and sends them to the trigger UI otherwise.
    /// Content renders only once state is known.
    /// </summary>
    [Authorize]
    public class RoleRouteGuard : ComponentBase
    {
        [CascadingParameter] private Task<AuthenticationState> AuthState { get; set; }
        [Parameter, EditorRequired] public RouteData RouteData { get; set; }
        [Inject] private NavigationManager Nav { get; set; }
        [Parameter] public RenderFragment ChildContent { get; set; }

        private bool _known;
        private bool _allowed;

        protected override async Task OnParametersSetAsync()
        {
            // Without a cascaded authentication state, the user is passed on as null.
            var user = AuthState is { } t ? (await t).User : null;
            // Users that IsPanel does not flag are always allowed. Flagged users are allowed only
            // on page types that carry PanelAllowed or AllowAnonymous.
            _allowed = !WebSessionAuth.IsPanel(user) || IsOpenToPanel(RouteData.PageType);
            _known = true;
            // Navigation stays client-side and adds a history entry. The blocked page's content
            // stays unrendered because _allowed is false.
            if (!_allowed) Nav.NavigateTo("/trigger-ui", forceLoad: false, replace: false);
        }

        private static bool IsOpenToPanel(Type page) =>
            page.GetCustomAttribute<PanelAllowedAttribute>() is not null ||
            page.GetCustomAttribute<AllowAnonymousAttribute>() is not null;

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (_known && _allowed) __builder.AddContent(0, ChildContent);
        }
    }
}
