using System.Text.Json;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

using TorveRia.Web;
using TorveRia.Web.Shared;

namespace TorveRia.Web
{
    /// <summary>
    /// This attribute applies authorization to the components in this folder.
    /// </summary>
    [Authorize]
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
