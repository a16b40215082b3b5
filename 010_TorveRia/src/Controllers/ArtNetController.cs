/*
 * Lets logged-in users see the network devices the Art-Net engine knows about, choose one by
 * physical address, read whether the engine runs, and start or stop it. Every action resolves the
 * engine from the Prism container through the same property. Changing the interface while the
 * engine runs stops and then starts it again.
 */
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;
using System.Net.NetworkInformation;

namespace TorveRia.Controllers;

[ApiController]
[Authorize]
[Route("api/[controller]")]
public class ArtNetController : ControllerBase
{
    /// <summary>
    /// Resolved on each access and not cached, so each call gets whatever instance the container
    /// returns.
    /// </summary>
    private IArtNetEngine ArtNetEngine => ContainerLocator.Container.Resolve<IArtNetEngine>();

    [HttpGet("interfaces")]
    public ActionResult<List<NetworkDeviceDto>> GetInterfaces()
    {
        var list = ArtNetEngine.NetworkDevicesList
            .Select(d => new NetworkDeviceDto
            {
                Name = d.Name,
                Ip = d.IPAddr.ToString(),
                PhysicalAddress = d.PhysicalAddress.ToString(),
                Info = d.Info
            })
            .ToList();
        return Ok(list);
    }

    [HttpPost("interface")]
    public IActionResult SetInterface(NetworkInterfaceDto dto)
    {
        // Text that doesn't parse as a physical address gives 400 and leaves the engine unchanged.
        if (PhysicalAddress.TryParse(dto.PhysicalAddress, out var address))
        {
            ArtNetEngine.DefaultPhysicalAddress = address;
            // Only a running engine is restarted; a stopped one stays stopped.
            if (ArtNetEngine.Status == RunStatus.Running)
            {
                ArtNetEngine.Stop();
                ArtNetEngine.Start();
            }
            return NoContent();
        }
        return BadRequest();
    }

    [HttpGet("status")]
    public ActionResult<StatusDto> GetStatus()
    {
        // Any status other than Running is reported as disabled.
        bool enabled = ArtNetEngine.Status == RunStatus.Running;
        // .NET prints the address as bare uppercase hex, such as "001122334455".
        string ifaceAddr = ArtNetEngine.DefaultPhysicalAddress.ToString();
        return Ok(new StatusDto { Enabled = enabled, PhysicalAddress = ifaceAddr });
    }

    [HttpPost("enable")]
    public IActionResult Enable(StatusDto dto)
    {
        // Only Enabled is read; the dto's PhysicalAddress is ignored here.
        if (dto.Enabled)
        {
            ArtNetEngine.Start();
        }
        else
        {
            ArtNetEngine.Stop();
        }
        return NoContent();
    }

    public class NetworkDeviceDto
    {
        public string Name { get; set; } = string.Empty;
        public string Ip { get; set; } = string.Empty;
        public string PhysicalAddress { get; set; } = string.Empty;
        public string Info { get; set; } = string.Empty;
    }

    public class NetworkInterfaceDto
    {
        public string PhysicalAddress { get; set; } = string.Empty;
    }

    public class StatusDto
    {
        public bool Enabled { get; set; }
        public string PhysicalAddress { get; set; } = string.Empty;
    }
}
