/*
 * Renders a device as a button holding two layered SVG sprite references, the artwork and its
 * ports, chosen by IconKey from a fixed set. Each click on an online device bumps a private
 * counter and then raises OnLocate. The counter drives a feedback animation and a locate overlay,
 * and an offline device clears it.
 */
namespace TorveRia.Web.Shared
{
    using TorveRia.Web.Services;
    using Microsoft.AspNetCore.Authorization;
    using Microsoft.AspNetCore.Components;
    using Microsoft.AspNetCore.Components.Web;
    using System.Threading.Tasks;

    [Authorize]
    public class DeviceIcon : ComponentBase
    {
        private int _locateSequence;

        [Parameter] public string IconKey { get; set; } = "artnet";
        [Parameter] public int OutputStatus { get; set; }
        [Parameter] public bool IsOffline { get; set; }
        [Parameter] public bool Disabled { get; set; }
        [Parameter] public string Label { get; set; } = string.Empty;
        [Parameter] public EventCallback OnLocate { get; set; }
        [Inject] private WebAssetWatcher Assets { get; set; }

        /// <summary>
        /// Any key outside the five listed falls back to "artnet", so only known symbol ids reach
        /// the sprite URL.
        /// </summary>
        private string SafeKey => IconKey is "playerv1" or "playerv2" or "converter2" or "converter6" or "converter8lite"
            ? IconKey
            : "artnet";
        /// <summary>
        /// The version query gives the sprite a new URL when Assets.Version changes, so a cached
        /// copy is not reused. The fragment picks the symbol, and the ports layer uses the same id
        /// with a "-ports" suffix.
        /// </summary>
        private string ArtworkUrl => $"images/device-icons.svg?v={Assets.Version}#{SafeKey}";
        private string PortsUrl => $"images/device-icons.svg?v={Assets.Version}#{SafeKey}-ports";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "button");
            __builder.AddAttribute(1, "type", "button");
            // Offline forces output-0 whatever OutputStatus holds. For example, OutputStatus 2
            // online gives "dg-device-icon output-2", and offline gives "dg-device-icon output-0
            // is-offline".
            __builder.AddAttribute(2, "class", $"dg-device-icon output-{(IsOffline ? 0 : OutputStatus)} {(IsOffline ? "is-offline" : null)}");
            __builder.AddAttribute(3, "disabled", Disabled);
            __builder.AddAttribute(4, "title", Label);
            __builder.AddAttribute(5, "aria-label", Label);
            __builder.AddAttribute(6, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Locate));
            __builder.OpenElement(7, "svg");
            __builder.AddAttribute(8, "viewBox", "0 0 21 13");
            __builder.AddAttribute(9, "aria-hidden", "true");
            __builder.AddAttribute(10, "focusable", "false");
            // A new key on each locate restarts the feedback animation.
            __builder.SetKey(_locateSequence);
            __builder.OpenElement(11, "g");
            // A null class leaves the attribute out, so neither the feedback nor the overlay
            // appears until the first locate.
            __builder.AddAttribute(12, "class", _locateSequence > 0 ? "dg-device-icon-feedback" : null);
            __builder.OpenElement(13, "use");
            __builder.AddAttribute(14, "href", ArtworkUrl);
            __builder.CloseElement(); // </use>
            __builder.AddMarkupContent(15, "\r\n            ");
            __builder.OpenElement(16, "use");
            __builder.AddAttribute(17, "class", "dg-device-ports");
            __builder.AddAttribute(18, "href", PortsUrl);
            __builder.CloseElement(); // </use>
            __builder.CloseElement(); // </g>
            if (_locateSequence > 0)
            {
                __builder.OpenElement(19, "use");
                __builder.AddAttribute(20, "class", "dg-device-locate");
                __builder.AddAttribute(21, "href", PortsUrl);
                __builder.CloseElement(); // </use>
            }
            __builder.CloseElement(); // </svg>
            __builder.CloseElement(); // </button>
        }

        protected override void OnParametersSet()
        {
            // Resetting here removes the feedback and the overlay as soon as the parent reports
            // the device offline.
            if (IsOffline) _locateSequence = 0;
        }

        private async Task Locate()
        {
            // Offline clicks still reach OnLocate but leave the counter alone, so they show no
            // feedback.
            if (!IsOffline) _locateSequence++;
            await OnLocate.InvokeAsync();
        }
    }
}
