/*
 * Renders a sign-in page with a brand header, the build version and a username/password form bound
 * to a LoginModel instance. On submit, HandleLogin checks the fields, passes them to the
 * browser-side JavaScript function postLogin, and on a true result reloads the app at the root.
 * Otherwise it sets an error message, which the next render shows under the fields.
 * OnInitializedAsync reads the cascaded authentication state and sends users who are already
 * signed in to the root. The model and error fields are the state shared between the submit
 * handler and the render methods.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading.Tasks;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace TorveRia.Web.Pages
{
    [Authorize]
    [AllowAnonymous]
    [Route("/login")]
    public class Login : ComponentBase
    {
        [Inject]
        private ISystemInfoService Info { get; set; }

        [Inject]
        private IStringLocalizer<Login> L { get; set; }

        [Inject]
        private IJSRuntime JS { get; set; }

        [Inject]
        private NavigationManager Nav { get; set; }

        [CascadingParameter]
        private Task<AuthenticationState> AuthState { get; set; }

        private LoginModel model = new LoginModel();
        private string error;

        protected override async Task OnInitializedAsync()
        {
            // AuthState stays null when no authentication state is cascaded from above this
            // component, so it is awaited only when present.
            var state = AuthState is not null ? await AuthState : null;
            if (state is not null && state.User.Identity?.IsAuthenticated == true)
            {
                // forceLoad makes the browser fully reload the root page instead of changing route
                // inside the running app.
                Nav.NavigateTo("/", forceLoad: true);
            }
        }

        private async Task HandleLogin()
        {
            // Username needs at least one non-whitespace character, while Password only has to be
            // non-empty, so a password of spaces is passed on. Both failures show the same
            // localized message as a rejected login.
            if (string.IsNullOrWhiteSpace(model.Username) || string.IsNullOrEmpty(model.Password))
            {
                error = L["InvalidCredentials"];
                return;
            }

            // The JavaScript function receives the raw credentials, and its boolean result alone
            // decides success. An exception from the call is not caught here.
            var ok = await JS.InvokeAsync<bool>("postLogin", model.Username, model.Password);
            if (ok)
            {
                Nav.NavigateTo("/", forceLoad: true);
            }
            else
            {
                // error keeps its text until another failure overwrites it. A successful login
                // leaves the page through navigation rather than clearing it.
                error = L["InvalidCredentials"];
            }
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "ls-login");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "ls-login-box");

            builder.OpenElement(4, "div");

            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "ls-brand");
            builder.OpenComponent<Brand>(7);
            builder.AddAttribute(8, "Height", 38d);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "ver");
            builder.AddContent(12, (string)L["Build"]);
            builder.AddContent(13, " ");
            // The version text follows the localized Build label, separated by the single space
            // added above.
            builder.AddContent(14, Info.DisplayVersion);
            builder.CloseElement();

            builder.CloseElement();

            builder.OpenComponent<EditForm>(16);
            builder.AddAttribute(17, "Model", model);
            // OnSubmit runs HandleLogin without form validation, so the [Required] attributes are
            // not enforced before the handler's own checks.
            builder.AddAttribute(18, "OnSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
            // The child content ignores the EditContext and renders the fields through
            // RenderFields on the form's own builder.
            builder.AddAttribute(19, "ChildContent", (RenderFragment<EditContext>)(context => form => RenderFields(form)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderFields(RenderTreeBuilder form)
        {
            form.OpenElement(20, "div");
            form.AddAttribute(21, "style", "display:flex;flex-direction:column;gap:16px");

            form.OpenElement(22, "label");
            form.AddAttribute(23, "class", "ls-field");
            form.AddContent(24, (string)L["Username"]);
            form.AddMarkupContent(25, " ");
            form.OpenComponent<InputText>(26);
            form.AddAttribute(27, "id", "username");
            form.AddAttribute(28, "class", "ls-input");
            form.AddAttribute(29, "autocomplete", "username");
            // Value, ValueChanged and ValueExpression together are the manual form of @bind-Value:
            // each committed change writes into model, and the expression identifies the field to
            // the EditContext.
            form.AddAttribute(30, "Value", model.Username);
            form.AddAttribute(31, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Username = value));
            form.AddAttribute(32, "ValueExpression", (Expression<Func<string>>)(() => model.Username));
            form.CloseComponent();
            form.CloseElement();

            form.OpenElement(34, "label");
            form.AddAttribute(35, "class", "ls-field");
            form.AddContent(36, (string)L["Password"]);
            form.AddMarkupContent(37, " ");
            form.OpenComponent<InputText>(38);
            form.AddAttribute(39, "id", "password");
            form.AddAttribute(40, "class", "ls-input");
            form.AddAttribute(41, "type", "password");
            form.AddAttribute(42, "autocomplete", "current-password");
            form.AddAttribute(43, "Value", model.Password);
            form.AddAttribute(44, "ValueChanged", EventCallback.Factory.Create<string>(this, value => model.Password = value));
            form.AddAttribute(45, "ValueExpression", (Expression<Func<string>>)(() => model.Password));
            form.CloseComponent();
            form.CloseElement();

            // The error box appears only after a failed attempt, because error starts as null.
            if (!string.IsNullOrEmpty(error))
            {
                form.OpenElement(46, "div");
                form.AddAttribute(47, "class", "err");
                form.AddContent(48, error);
                form.CloseElement();
            }

            form.OpenElement(49, "button");
            form.AddAttribute(50, "type", "submit");
            form.AddAttribute(51, "class", "ls-btn primary");
            form.AddContent(52, (string)L["Login"]);
            form.CloseElement();

            form.CloseElement();
        }

        /// <summary>
        /// Both properties start as empty strings, so the bound inputs and the checks in
        /// HandleLogin do not begin with null values.
        /// </summary>
        public class LoginModel
        {
            [Required]
            public string Username { get; set; } = string.Empty;

            [Required]
            public string Password { get; set; } = string.Empty;
        }
    }
}
