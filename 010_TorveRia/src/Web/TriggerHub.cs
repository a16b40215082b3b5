using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using System.Linq;
using System.Threading.Tasks;
using TorveRia.Web.Services;
using static TorveRia.Web.Pages.TriggerUI;

namespace TorveRia.Web
{
    /// <summary>
    /// Only signed-in users may connect.
    /// </summary>
    [Authorize]
    public sealed class TriggerHub : Hub
    {
        private readonly WebControlTriggerSource _src;

        public TriggerHub(WebControlTriggerSource src) => _src = src;

        // Client calls this right after SignalR handshake
        public Task RequestInitial() =>
            Clients.Caller.SendAsync("ReceiveInitial", _src.Controls);

        // Client calls this when any value is changed
        public Task SetValue(SetValueDto dto)
        {
            _src.SetValue(dto.PropertyId, dto.Value, dto.Type);

            // An empty Type matches the first control with that PropertyId; otherwise both must
            // match.
            var changed = _src.Controls.FirstOrDefault(c =>
                c.PropertyId == dto.PropertyId &&
                (string.IsNullOrEmpty(dto.Type) || c.Type == dto.Type));

            // If no control matches, nobody is notified.
            if (changed is null) return Task.CompletedTask;

            // Push to every other connected client
            return Clients.Others.SendAsync("TriggerChanged", changed);
        }
    }
}
