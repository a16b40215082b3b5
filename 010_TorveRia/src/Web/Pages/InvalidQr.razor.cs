using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace TorveRia.Web.Pages;

/// <summary>Lands here when the login URL carries a bad token. The QR is what an
/// operator walks up with, so the error gets a real page: what happened, and where to go.</summary>
[Authorize]
[AllowAnonymous]
[Route("/invalid-qr")]
public partial class InvalidQr : ComponentBase
{
    [Inject]
    IStringLocalizer<Pages.InvalidQr> L { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "class", "ls-login");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "ls-login-box");
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "ls-brand");
        __builder.OpenComponent<Brand>(6);
        __builder.AddComponentParameter(7, "Height", 38d);
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(8, " ");
        __builder.OpenElement(9, "p");
        __builder.AddAttribute(10, "class", "ls-text-2");
        __builder.AddContent(11, (string)L["Message"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(12, " ");
        __builder.OpenElement(13, "a");
        __builder.AddAttribute(14, "class", "ls-btn primary");
        // This is a plain link, so going to the login page is a normal browser navigation, not a
        // component route change.
        __builder.AddAttribute(15, "href", "/login");
        __builder.AddContent(16, (string)L["GoToLogin"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
    }
}
