/*
 * Builds the application's root render tree by hand: authentication state cascades down to a
 * router that scans this assembly for routable pages. A matched route is wrapped first in
 * RoleRouteGuard and then in AuthorizeRouteView, which renders the page in MainLayout unless the
 * page's own authorization fails, in which case RedirectToLogin is rendered. An unmatched address
 * shows a short message inside MainLayout.
 */
using System.Reflection;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;

using TorveRia.Web.Shared;

namespace TorveRia.Web
{
    /// <summary>
    /// AuthorizeRouteView checks only the routed page's own attributes, not the Authorize on this
    /// root component: each page carries its own, and anonymous requests to it are redirected
    /// through NotAuthorized.
    /// </summary>
    [Authorize]
    public class App : ComponentBase
    {
        /// <summary>
        /// Sequence numbers are literal constants, one per source position, because the renderer
        /// diffs frames by them; renumbering or reusing them breaks incremental updates.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Must stay outermost so the cascaded authentication state reaches AuthorizeRouteView
            // and its NotAuthorized fragment below.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(router =>
            {
                router.OpenComponent<Router>(2);
                router.AddComponentParameter(3, "AppAssembly", typeof(App).Assembly);
                // Found receives the matched RouteData and returns a fragment; the same routeData
                // is passed to both the guard and the view.
                router.AddAttribute(4, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => guard =>
                {
                    guard.OpenComponent<RoleRouteGuard>(5);
                    guard.AddComponentParameter(6, "RouteData", routeData);
                    guard.AddAttribute(7, "ChildContent", (RenderFragment)(view =>
                    {
                        view.OpenComponent<AuthorizeRouteView>(8);
                        view.AddComponentParameter(9, "RouteData", routeData);
                        view.AddComponentParameter(10, "DefaultLayout", typeof(MainLayout));
                        view.AddAttribute(11, "NotAuthorized", (RenderFragment<AuthenticationState>)(_ => redirect =>
                        {
                            redirect.OpenComponent<RedirectToLogin>(12);
                            redirect.CloseComponent();
                        }));
                        view.CloseComponent();
                    }));
                    guard.CloseComponent();
                }));
                router.AddAttribute(13, "NotFound", (RenderFragment)(layout =>
                {
                    layout.OpenComponent<LayoutView>(14);
                    layout.AddComponentParameter(15, "Layout", typeof(MainLayout));
                    layout.AddAttribute(16, "ChildContent", (RenderFragment)(content =>
                        content.AddMarkupContent(17, "<p class=\"ls-msg\">Sorry, there's nothing at this address.</p>")));
                    layout.CloseComponent();
                }));
                router.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
