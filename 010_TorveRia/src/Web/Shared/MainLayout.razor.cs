/*
 * Places the routed page body inside one div with the ls-app class, giving every page that uses
 * this layout a common root element.
 */
namespace TorveRia.Web.Shared
{
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;

    [Authorize]
    public class MainLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "ls-app");
            __builder.AddContent(2, Body);
            __builder.CloseElement(); // </div>
        }
    }
}
