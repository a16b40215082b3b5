/*
 * Builds three diagnostic results for an MCP client from the open lighting project and the Art-Net
 * engine. VerifyMapping runs wholly inside one dispatcher call: it walks root fixtures, then every
 * converter and its ports, then players, network cards and the universe quota, collecting
 * VerifyFinding records that it tallies into a report with a summary. ScreenshotAsync checks the
 * view name and license, touches the project through the dispatcher, awaits a capture that returns
 * a file path, then reads and downscales that file. ArtNetStatus gathers engine, send-history,
 * quota, license and network-card figures into one snapshot object. The class holds no state of
 * its own beyond the two injected services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Common.Interfaces.Diagnostics;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.ArtNet;
using NorraNia.Devices.ArtNet;
using NorraNia.Patch;
using NorraNia.Services;
using TorveRiaWPFControls.Commands;
using Prism.Ioc;

namespace TorveRia.Mcp.Actions
{
    // Whole-rig consistency report plus a picture of the patched stage. Read-only.
    public sealed class VerifyActions : IVerifyActions
    {
        /// <summary>
        /// Every project read in VerifyMapping and ArtNetStatus, and the project touch in
        /// ScreenshotAsync, goes through this dispatcher's Invoke.
        /// </summary>
        private readonly IMcpDispatcher _dispatcher;
        /// <summary>
        /// Passed to PatchLookup.Project on each call to obtain the current project; this class
        /// keeps no copy of the project between calls.
        /// </summary>
        private readonly ICurrentLsProjectService _projectSvc;

        // Scattered differences are summarized: keep the finding payload bounded.
        private const int MaxGuidsPerFinding = 50;

        public VerifyActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
        }

        /// <summary>
        /// Checks run in a fixed order (unlinked fixtures, grid, converters and ports, universe
        /// overlaps, players, network cards, quota), so findings appear in that order in the
        /// returned list.
        /// </summary>
        public object VerifyMapping()
        {
            return _dispatcher.Invoke(() =>
            {
                var project = PatchLookup.Project(_projectSvc);
                var findings = new List<VerifyFinding>();

                // The grid checks and every summary fixture count use this same list of root
                // elements.
                var roots = PatchLookup.RootElements(project);
                // A missing grid yields 0 for both sides, which switches off the grid checks below
                // instead of flagging every fixture.
                int gridW = project.Grid?.Width ?? 0;
                int gridH = project.Grid?.Height ?? 0;

                // Fixtures without a port output nothing.
                var unlinked = roots.Where(el => el.Port == null).ToList();
                // The message states the full count while ElementGuids is cut to
                // MaxGuidsPerFinding: with 120 unlinked fixtures the message says 120 and the list
                // holds the first 50.
                if (unlinked.Count > 0)
                {
                    findings.Add(new VerifyFinding
                    {
                        Severity = "error",
                        Code = "unlinked_fixtures",
                        Message = $"{unlinked.Count} fixture(s) are not assigned to any port and will not output DMX. Use patch_move_to_port.",
                        ElementGuids = unlinked.Take(MaxGuidsPerFinding).Select(PatchLookup.Id).ToList()
                    });
                }

                // Fixtures (or parts of them) outside the mapping field output DMX 0.
                if (gridW > 0 && gridH > 0)
                {
                    var outside = new List<string>();
                    var partiallyOutside = new List<string>();
                    foreach (var el in roots)
                    {
                        el.GetWorldBoundsXY(out double minX, out double minY, out double maxX, out double maxY);
                        // Each fixture's world bounding box is tested against the grid; the
                        // fully-outside test runs first, so an element lands in at most one of the
                        // two lists.
                        if (PatchValidationRules.IsOutsideGrid(minX, minY, maxX, maxY, gridW, gridH))
                            outside.Add(PatchLookup.Id(el));
                        else if (PatchValidationRules.IsPartiallyOutsideGrid(minX, minY, maxX, maxY, gridW, gridH))
                            partiallyOutside.Add(PatchLookup.Id(el));
                    }

                    if (outside.Count > 0)
                    {
                        findings.Add(new VerifyFinding
                        {
                            Severity = "error",
                            Code = "outside_grid",
                            Message = $"{outside.Count} fixture(s) lie entirely outside the {gridW}×{gridH} mapping field: they output DMX 0. Move them (patch_move) or resize the field.",
                            ElementGuids = outside.Take(MaxGuidsPerFinding).ToList()
                        });
                    }

                    if (partiallyOutside.Count > 0)
                    {
                        findings.Add(new VerifyFinding
                        {
                            Severity = "warning",
                            Code = "partially_outside_grid",
                            Message = $"{partiallyOutside.Count} fixture(s) stick out of the {gridW}×{gridH} mapping field; the pixels outside output DMX 0.",
                            ElementGuids = partiallyOutside.Take(MaxGuidsPerFinding).ToList()
                        });
                    }
                }

                // Each entry pairs a converter with its owning player; the player may be null, and
                // the inactive-internal test below allows for that.
                var converters = PatchLookup.AllConverters(project).ToList();

                // Universe ranges of every port that contributes to the output.
                var portRanges = new List<PortUniverseRange>();

                // This loop fills portRanges for the overlap check that follows it; summary.ports
                // is the count of that list, so RS485 ports and ports of a switched-off built-in
                // converter are left out of it, while summary.converters counts every converter.
                foreach (var (convv, player) in converters)
                {
                    // True only for a built-in converter whose player is known and has
                    // UseInternalConverter off; with no player the converter is treated as active.
                    bool inactiveInternal = convv is ArtNetConverterInternal && player != null && !player.UseInternalConverter;

                    // A converter with a null or empty port list contributes no ranges; its info
                    // finding is not raised for a switched-off built-in converter.
                    if (convv.PortList == null || convv.PortList.Count == 0)
                    {
                        if (!inactiveInternal)
                            findings.Add(new VerifyFinding
                            {
                                Severity = "info",
                                Code = "converter_without_ports",
                                Message = $"Converter '{PatchLookup.NameOf(convv)}' has no ports.",
                                DeviceIds = new[] { PatchLookup.ConverterId(convv) }
                            });

                        // Skipping here keeps the port loop from running over a null PortList.
                        continue;
                    }

                    // Each counted port records a range from StartUniverse1 with a length of Last
                    // - Start + 1, floored at 1: start 3 and last 5 give 3 universes, and a last
                    // value below the start still gives 1.
                    for (int i = 0; i < convv.PortList.Count; i++)
                    {
                        var port = convv.PortList[i];
                        // Port ids use a 1-based number: the first entry (i = 0) becomes port 1 of
                        // this converter's Uid.
                        string portId = DeviceIdScheme.ConverterPort(convv.Uid, i + 1);

                        // RS485 ports collect a fixtures list but do not emit DMX.
                        if (port.PortMode == PhysicalPortMode.Rs485)
                        {
                            // RS485 mode is tested before the inactive-converter case, so such a
                            // port on a switched-off built-in converter reports only this error;
                            // it also skips the overflow test and never enters portRanges.
                            if (port.FixturesList?.Count > 0)
                            {
                                findings.Add(new VerifyFinding
                                {
                                    Severity = "error",
                                    Code = "rs485_port_with_fixtures",
                                    Message = $"Port {portId} is in RS485 mode but has {port.FixturesList.Count} fixture(s); they output nothing.",
                                    DeviceIds = new[] { portId },
                                    ElementGuids = port.FixturesList.OfType<BaseFixturePatchElement>()
                                        .Take(MaxGuidsPerFinding).Select(PatchLookup.Id).ToList()
                                });
                            }

                            continue;
                        }

                        // With the built-in converter switched off its ports output nothing.
                        if (inactiveInternal)
                        {
                            // Unlike the RS485 branch this one does not continue: the port still
                            // gets the overflow check below, but it is kept out of portRanges.
                            if (port.FixturesList?.Count > 0)
                            {
                                findings.Add(new VerifyFinding
                                {
                                    Severity = "error",
                                    Code = "internal_converter_disabled",
                                    Message = $"Port {portId} belongs to the built-in converter of '{player.Header}', which is turned off (use_internal_converter = false); its {port.FixturesList.Count} fixture(s) output nothing.",
                                    DeviceIds = new[] { portId }
                                });
                            }
                        }

                        // Dynamic validation through the engine itself (PhysicalPort.GetFixtureErrors).
                        var overflow = port.GetFixtureErrors()?.OfType<BaseFixturePatchElement>().ToList()
                                       ?? new List<BaseFixturePatchElement>();
                        // A null result from GetFixtureErrors counts as no errors, and only
                        // BaseFixturePatchElement entries are counted and listed.
                        if (overflow.Count > 0)
                        {
                            findings.Add(new VerifyFinding
                            {
                                Severity = "error",
                                Code = "address_overflow",
                                Message = $"Port {portId} ('{port.ShortName}'): {overflow.Count} fixture(s) do not fit the port's universes ({port.StartUniverse1}..{port.LastUniverse1}). Run patch_autopatch_port or move fixtures to another port.",
                                DeviceIds = new[] { portId },
                                ElementGuids = overflow.Take(MaxGuidsPerFinding).Select(PatchLookup.Id).ToList()
                            });
                        }

                        // Ports of a switched-off built-in converter don't take part in the overlap check.
                        if (!inactiveInternal)
                            portRanges.Add(new PortUniverseRange(portId, PatchLookup.ConverterId(convv),
                                port.StartUniverse1, Math.Max(1, port.LastUniverse1 - port.StartUniverse1 + 1)));
                    }
                }

                // Port ranges vs each other.
                findings.AddRange(PatchValidationRules.UniverseOverlaps(portRanges));

                // Players with no usable ports; a switched-off built-in converter doesn't count.
                foreach (var player in project.ArtNetProjectData.TorveRiaPlayerCollection)
                {
                    // Null converters are skipped, built-in converters count only while
                    // UseInternalConverter is on, and a null PortList adds 0. For example, one
                    // external converter with 4 ports plus a disabled built-in converter with 2
                    // gives 4.
                    int usablePortsCount = player.ArtNodeOutList
                        .Where(c => c != null && (!(c is ArtNetConverterInternal) || player.UseInternalConverter))
                        .Sum(c => c.PortList?.Count ?? 0);
                    if (usablePortsCount == 0)
                    {
                        findings.Add(new VerifyFinding
                        {
                            Severity = "info",
                            Code = "player_without_ports",
                            Message = $"Player '{player.Header}' has no usable ports (no converters, or the built-in one is off).",
                            DeviceIds = new[] { PatchLookup.PlayerId(player) }
                        });
                    }
                }

                // Art-Net network card checks: the bound card missing or too slow.
                var nic = ArtNetNicCheck.Current();
                // Each missing card gives one finding; when the OS routes the traffic instead, the
                // finding drops from error to warning and uses its own code.
                foreach (var m in nic.Missing)
                {
                    findings.Add(new VerifyFinding
                    {
                        Severity = m.RoutedByOs ? "warning" : "error",
                        Code = m.RoutedByOs ? "nic_missing_routed" : "nic_missing",
                        Message = m.RoutedByOs
                            ? $"{m.Converters} converter(s) are bound to network card {m.Mac}, which is not on this PC; Art-Net goes out by OS routing."
                            : $"{m.Converters} converter(s) are bound to network card {m.Mac}, which is not on this PC; they send nothing. Set 'nic' with device_update_converter."
                    });
                }
                // Slow cards are always warnings; the message rounds link speed to whole Mbit/s
                // and load to one decimal place.
                foreach (var s in nic.Slow)
                {
                    findings.Add(new VerifyFinding
                    {
                        Severity = "warning",
                        Code = "nic_slow",
                        Message = $"Network card '{s.Name}' ({s.LinkMbps:0} Mbit/s) is too slow for the project's Art-Net ({s.LoadMbps:0.0} Mbit/s)."
                    });
                }

                // Universes above the license limit are not sent.
                var quota = UniverseQuota.Current;
                // A finding appears only when the quota reports blocked universes; Used, Limit and
                // Blocked are quoted as they are.
                if (quota.HasBlocked)
                {
                    findings.Add(new VerifyFinding
                    {
                        Severity = "error",
                        Code = "universe_quota",
                        Message = $"The project uses {quota.Used} universes, the license allows {quota.Limit}: {quota.Blocked} universe(s) are not sent."
                    });
                }

                // Tallies the findings by severity; ok below depends on the error count alone, so
                // warnings and info entries never make it false.
                var (errors, warnings, infos) = PatchValidationRules.Count(findings);

                // physical_pixels counts a spline's FixturePatches (0 when null) and 1 for each
                // single fixture: one 30-pixel spline plus two single fixtures gives 32. Empty
                // GUID or device lists are emitted as null.
                return new
                {
                    ok = errors == 0,
                    errors,
                    warnings,
                    info = infos,
                    summary = new
                    {
                        fixtures = roots.Count,
                        splines = roots.Count(e => e is FixturePatchSpline),
                        single_fixtures = roots.Count(e => e is not FixturePatchSpline),
                        physical_pixels = roots.Sum(e => e is FixturePatchSpline sp
                            ? (sp.FixturePatches?.Count() ?? 0)
                            : 1),
                        unlinked_fixtures = unlinked.Count,
                        converters = converters.Count,
                        ports = portRanges.Count,
                        universes_sacn = ArtNodeOutSacn.GetTotalUniverses(),
                        mapping_field = new { width = gridW, height = gridH }
                    },
                    findings = findings.Select(f => new
                    {
                        severity = f.Severity,
                        code = f.Code,
                        message = f.Message,
                        element_guids = f.ElementGuids.Count == 0 ? null : f.ElementGuids,
                        device_ids = f.DeviceIds.Count == 0 ? null : f.DeviceIds
                    }).ToList()
                };
            });
        }

        /// <summary>
        /// Captures the 3D scene or the mapping panel and returns it as a PNG bounded by the
        /// clamped side limit; each stage that cannot proceed throws McpToolException instead of
        /// returning a partial result.
        /// </summary>
        public async Task<ScreenshotResult> ScreenshotAsync(string view, string label, int? maxSide)
        {
            // A null view falls back to scene, and case and surrounding spaces are ignored: "
            // Mapping " selects the mapping view.
            string v = (view ?? "scene").Trim().ToLowerInvariant();
            if (v != "scene" && v != "mapping") throw new McpToolException("view must be 'scene' or 'mapping'");

            // The viewport image is available only with an active license.
            if (!ScreenshotLicenseGate.IsAllowed)
            {
                throw new McpToolException("Screenshots are not available without an active license.");
            }

            // Touch and validate the project before the UI round-trip.
            _dispatcher.Invoke(() => PatchLookup.Project(_projectSvc));

            // A null or blank label becomes MCP; any other label is trimmed and used as the
            // capture tag.
            string tag = string.IsNullOrWhiteSpace(label) ? "MCP" : label.Trim();
            // Both requests return a path that is then checked and read; the scene request passes
            // null as its first argument.
            string path = v == "scene"
                ? await ProjectSnapshotCapture.RequestScreenshotAsync(null, tag).ConfigureAwait(false)
                : await ProjectSnapshotCapture.RequestMappingScreenshotAsync(tag).ConfigureAwait(false);

            // A null or empty path and a path to a file that does not exist are both treated as a
            // failed capture.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                throw new McpToolException("Screenshot was not produced (is the 3D view / mapping panel rendering?).");
            }

            // The whole file is read into memory before it is downscaled.
            byte[] bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
            // maxSide defaults to 1280 and is clamped to 128..4096: 50 becomes 128, and 10000
            // becomes 4096.
            int side = Math.Clamp(maxSide ?? 1280, 128, 4096);
            // Decoding and re-encoding run in a thread-pool task rather than on the awaiting
            // context; the width and height are taken from the produced PNG.
            var (png, w, h) = await Task.Run(() => ImageDownscale.ToPngWithSize(bytes, side)).ConfigureAwait(false);
            // The result carries the original capture path alongside the downscaled bytes.
            return new ScreenshotResult(path, png, w, h);
        }

        public object ArtNetStatus()
        {
            return _dispatcher.Invoke(() =>
            {
                var engine = LSEngine.Instance.ArtNetEngine;
                var hist = ArtNetSendHistory.Snapshot();
                // The newest sample is the last history entry; with an empty history last stays
                // null and last_send is emitted as null.
                var last = hist.Count == 0 ? (ArtNetSendHistory.Sample?)null : hist[^1];
                // Quota and card data come from the same Current sources that feed VerifyMapping's
                // quota and network-card findings.
                var quota = UniverseQuota.Current;
                var nic = ArtNetNicCheck.Current();

                // Entitlements: null when not registered in the container.
                var container = ContainerLocator.Container;
                // Resolved only when registered, so a missing registration yields license: null.
                IRuntimeEntitlements ent = container.IsRegistered<IRuntimeEntitlements>()
                    ? container.Resolve<IRuntimeEntitlements>()
                    : null;

                // The engine status enum name is lower-cased, and the license expiry is formatted
                // as yyyy-MM-dd or left null when there is no date. Rates ending in Bps are
                // divided by 1,000,000, so a SpeedBps of 1,000,000,000 shows as 1000 Mbit/s.
                // Utilization is rounded to three decimals, so 0.12345 becomes 0.123.
                return new
                {
                    status = engine.Status.ToString().ToLowerInvariant(),
                    send_via_os_routing = engine.SendViaOsRouting,
                    send_overloaded = engine.IsSendOverloaded,
                    send_actual_ticks_per_second = engine.SendActualTicksPerSecond,
                    send_worker_count = engine.SendWorkerCount,
                    total_universes = ArtNodeOutSacn.GetTotalUniverses(),
                    last_send = last == null ? null : new
                    {
                        target_fps = last.Value.TargetFps,
                        actual_ticks = last.Value.Ticks,
                        skipped = last.Value.Skipped,
                        universes = last.Value.Universes,
                        bytes = last.Value.Bytes
                    },
                    universe_quota = new
                    {
                        allowed = quota.Limit,
                        required = quota.Used,
                        blocked = quota.Blocked
                    },
                    license = ent == null ? null : new
                    {
                        has_license = ent.HasLicense,
                        allowed_universes = ent.AllowedUniverses,
                        unlimited = ent.IsUnlimited,
                        expires_on = ent.ExpiresOn?.ToString("yyyy-MM-dd"),
                        expired = ent.IsExpired
                    },
                    // Missing or too slow network cards bound to converters.
                    nic = new
                    {
                        missing = nic.Missing.Select(m => new { mac = m.Mac.ToString(), converters = m.Converters, routed_by_os = m.RoutedByOs }).ToList(),
                        slow = nic.Slow.Select(s => new { name = s.Name, link_mbps = s.LinkMbps, load_mbps = s.LoadMbps }).ToList()
                    },
                    // Per-interface load (engine NicTrafficMeter): rates in Mbit/s.
                    nic_traffic = NicTrafficMeter.Read().Select(t => new
                    {
                        name = t.Name,
                        ip = t.Ip,
                        mac = t.Mac,
                        link_up = t.LinkUp,
                        wireless = t.Wireless,
                        is_os_routing = t.IsOsRouting,
                        speed_mbps = t.SpeedBps / 1_000_000.0,
                        tx_mbps = t.TxBps / 1_000_000.0,
                        rx_mbps = t.RxBps / 1_000_000.0,
                        artnet_mbps = t.ArtNetBps / 1_000_000.0,
                        artnet_pps = t.ArtNetPps,
                        converters = t.Converters,
                        universes = t.Universes,
                        utilization = Math.Round(t.Utilization, 3)
                    }).ToList(),
                    nic_traffic_note = "nic_traffic is measured once per second while someone reads it: the first call may show zeros."
                };
            });
        }
    }
}
