/*
 * Renders an authorized page that shows the redundancy status of this server and its partner, lets
 * the user take over or release the output, sends the current project to the partner, and edits
 * the redundancy settings. Status is fetched from api/redundancy/status during initialization, and
 * then once per second by a timer loop that starts after the first render. Settings are loaded
 * once into an editable copy, and that copy is replaced only by a successful save. Every action
 * posts through one shared helper that sets the busy flag, shows a toast, turns controller error
 * codes into localized "Err_" keys and refreshes the status. DisposeAsync disposes the timer,
 * which ends the loop, and then awaits the loop task.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using TorveRia.Controllers;
using TorveRia.Web.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;

namespace TorveRia.Web.Pages;

[Authorize]
[Layout(typeof(TabLayout))]
[Route("/redundancy")]
public class Redundancy : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Numeric node state that the page treats as on air. Local.State and Peer.State are compared
    /// against it, EventDetail maps the text "active" to it, and the same value selects the
    /// "State_2" localization key. EventDetail maps "standby" to 3, "starting" to 1 and anything
    /// else to 0.
    /// </summary>
    private const int ActiveState = 2;

    /// <summary>
    /// Latest status snapshot. It is null until the first fetch returns, and it becomes null again
    /// if the endpoint answers with a JSON null. A fetch that throws leaves the previous snapshot
    /// in place.
    /// </summary>
    private RedundancyController.StatusDto? _status;
    /// <summary>
    /// Set when a status fetch throws or returns null. Rendering checks this flag before _status,
    /// so a stale snapshot kept after a failed fetch is hidden behind the Unavailable note.
    /// </summary>
    private bool _unavailable;
    /// <summary>
    /// True while a save or an action request is in flight. It disables the action and Save buttons
    /// and makes CanSend false. It does not stop the timer loop, which keeps refreshing during the
    /// request.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Chooses the toast style. Error notices stay until the user closes them; the update loop
    /// clears only non-error notices.
    /// </summary>
    private bool _noticeIsError;
    /// <summary>
    /// Toast text. Null means no toast is rendered.
    /// </summary>
    private string? _notice;
    /// <summary>
    /// Localized save error shown next to the Save button. SaveSettings clears it before each
    /// attempt.
    /// </summary>
    private string? _settingsError;
    /// <summary>
    /// Created on the first render. DisposeAsync disposes it and sets it to null, and both of these
    /// end UpdateLoop.
    /// </summary>
    private PeriodicTimer? _timer;
    /// <summary>
    /// Kept so that DisposeAsync can await the loop's end instead of leaving it running.
    /// </summary>
    private Task? _loopTask;
    /// <summary>
    /// UTC time after which a success notice may be cleared. Show sets it four seconds ahead, so
    /// with one-second ticks a notice disappears on the first tick after four seconds.
    /// </summary>
    private DateTime _noticeUntil;

    [Inject] private ILogger<Redundancy> Logger { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    /// <summary>
    /// Every visible string comes from this localizer by key, including composed keys such as
    /// "Reason_" + reason. The standard localizer returns the key name itself when a key has no
    /// entry.
    /// </summary>
    [Inject] private IStringLocalizer<Redundancy> L { get; set; } = null!;

    /// <summary>
    /// Editable copy bound to the Settings form. It is separate from _status.Settings, so the
    /// per-second refresh does not overwrite unsaved edits. Sections that depend on Enabled follow
    /// _status.Settings and change only after a save and a refresh.
    /// </summary>
    private RedundancyController.SettingsDto _settings = new();

    /// <summary>
    /// Each sequence number is fixed to one source position so that Blazor's diff can match
    /// elements across renders. New elements need their own unused numbers rather than a
    /// renumbering of the existing ones. The page renders the toolbar, then exactly one of the
    /// unavailable, loading or content branches, and then the toast.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "main");
        __builder.AddAttribute(1, "class", "ls-page");
        __builder.OpenElement(2, "div");
        __builder.AddAttribute(3, "class", "ls-toolbar");
        __builder.OpenElement(4, "div");
        __builder.OpenElement(5, "div");
        __builder.AddAttribute(6, "class", "ls-eyebrow");
        __builder.AddContent(7, L["PageEyebrow"]);
        __builder.CloseElement();
        __builder.AddMarkupContent(8, "\r\n            ");
        __builder.OpenElement(9, "div");
        __builder.AddAttribute(10, "class", "ls-h2");
        __builder.AddContent(11, L["PageTitle"]);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(12, "\r\n        <div class=\"spacer\"></div>");
        // The on-air summary appears in the toolbar only when the saved settings have redundancy
        // enabled.
        if (_status is not null && _status.Settings.Enabled)
        {
            __builder.OpenElement(13, "span");
            __builder.AddAttribute(14, "class", "rd-summary");
            __builder.OpenElement(15, "span");
            // The dot gets the "off" class unless this node is active. The null branch leaves only
            // a trailing space in the class attribute.
            __builder.AddAttribute(16, "class", $"ls-dot {(_status.Local.State == ActiveState ? null : "off")}");
            __builder.CloseElement();
            __builder.AddMarkupContent(17, "\r\n                ");
            __builder.OpenElement(18, "span");
            __builder.AddContent(19, L[OnAirSummaryKey()]);
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();

        // Unavailable wins over Loading and over any older snapshot, because a failed fetch does
        // not clear _status.
        if (_unavailable)
        {
            __builder.OpenElement(20, "div");
            __builder.AddAttribute(21, "class", "ls-note danger");
            __builder.AddContent(22, L["Unavailable"]);
            __builder.CloseElement();
        }
        else if (_status is null)
        {
            __builder.OpenElement(23, "div");
            __builder.AddAttribute(24, "class", "ls-msg");
            __builder.AddContent(25, L["Loading"]);
            __builder.CloseElement();
        }
        else
        {
            // The not-enabled note and the socket error are exclusive: a socket error is shown
            // only while redundancy is enabled. The error code is appended to "Socket_" to form
            // the localization key.
            if (!_status.Settings.Enabled)
            {
                __builder.OpenElement(26, "div");
                __builder.AddAttribute(27, "class", "ls-note");
                __builder.AddContent(28, L["NotEnabledNote"]);
                __builder.CloseElement();
            }
            else if (!string.IsNullOrEmpty(_status.SocketError))
            {
                __builder.OpenElement(29, "div");
                __builder.AddAttribute(30, "class", "ls-note danger");
                __builder.AddContent(31, L["Socket_" + _status.SocketError]);
                __builder.CloseElement();
            }

            // This warning needs only a peer record whose role equals the local one. It does not
            // check PeerOnline, so it also appears while the partner is offline.
            if (_status.Settings.Enabled && _status.Peer is not null && _status.Peer.Role == _status.Local.Role)
            {
                __builder.OpenElement(32, "div");
                __builder.AddAttribute(33, "class", "ls-note danger");
                __builder.AddContent(34, L["SameRoleWarning"]);
                __builder.CloseElement();
            }

            __builder.OpenElement(35, "section");
            __builder.OpenElement(36, "div");
            __builder.AddAttribute(37, "class", "ls-section-head");
            __builder.OpenElement(38, "div");
            __builder.AddAttribute(39, "class", "ls-h3");
            __builder.AddContent(40, L["State"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "<span class=\"rule\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(42, "\r\n            ");
            __builder.OpenElement(43, "div");
            __builder.AddAttribute(44, "class", "rd-nodes");
            // The local node is always treated as reachable. The peer may be null, and RenderNode
            // then shows the configured peer address or the NeverSeen text.
            __builder.AddContent(45, RenderNode(_status.Local, true));
            __builder.AddMarkupContent(46, "\r\n                ");
            __builder.AddContent(47, RenderNode(_status.Peer, false));
            __builder.CloseElement();
            if (_status.Settings.Enabled)
            {
                __builder.OpenElement(48, "div");
                __builder.AddAttribute(49, "class", "rd-reason");
                __builder.OpenElement(50, "span");
                __builder.AddAttribute(51, "class", "ls-dim");
                __builder.AddContent(52, L["Reason"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(53, "\r\n                    ");
                __builder.OpenElement(54, "span");
                // The reason code from the status is appended to "Reason_" to form the key.
                __builder.AddContent(55, L["Reason_" + _status.Reason]);
                __builder.CloseElement();
                // Adds the manual standby note after the reason when this node was put into
                // standby by hand.
                if (_status.Local.ManualStandby)
                {
                    __builder.OpenElement(56, "span");
                    __builder.AddAttribute(57, "class", "ls-dim");
                    __builder.AddMarkupContent(58, "· ");
                    __builder.AddContent(59, L["ManualStandbyNote"]);
                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.AddMarkupContent(60, "\r\n                ");
                __builder.OpenElement(61, "div");
                __builder.AddAttribute(62, "class", "rd-actions");
                __builder.OpenElement(63, "button");
                __builder.AddAttribute(64, "class", "ls-btn primary");
                // Take over stays disabled while a request runs or when this node is already
                // active.
                __builder.AddAttribute(65, "disabled", _busy || _status.Local.State == ActiveState);
                __builder.AddAttribute(66, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TakeOver));
                __builder.AddContent(67, L["TakeOver"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(68, "\r\n                    ");
                __builder.OpenElement(69, "button");
                __builder.AddAttribute(70, "class", "ls-btn");
                // Release is enabled only when this node is active, the peer is online and no
                // request is running.
                __builder.AddAttribute(71, "disabled", _busy || _status.Local.State != ActiveState || !_status.PeerOnline);
                __builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Release));
                __builder.AddContent(73, L["Release"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(74, "\r\n                    ");
                __builder.OpenElement(75, "span");
                __builder.AddAttribute(76, "class", "ls-dim rd-hint");
                __builder.AddContent(77, L["ActionsHint"]);
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();

            // The projects section, including the transfer progress, exists only while redundancy
            // is enabled in the saved settings.
            if (_status.Settings.Enabled)
            {
                __builder.OpenElement(78, "section");
                __builder.OpenElement(79, "div");
                __builder.AddAttribute(80, "class", "ls-section-head");
                __builder.OpenElement(81, "div");
                __builder.AddAttribute(82, "class", "ls-h3");
                __builder.AddContent(83, L["Projects"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(84, "<span class=\"rule\"></span>");
                __builder.CloseElement();
                __builder.AddMarkupContent(85, "\r\n                ");
                __builder.OpenElement(86, "div");
                __builder.AddAttribute(87, "class", "rd-projects");
                __builder.OpenElement(88, "div");
                // MatchClass separates three cases: ok, differ and unknown for a null
                // ProjectsMatch.
                __builder.AddAttribute(89, "class", "rd-match " + MatchClass());
                __builder.OpenElement(90, "span");
                // Only a true ProjectsMatch gives the "scene" dot. Both false and null give "off",
                // and the text and class next to it tell them apart.
                __builder.AddAttribute(91, "class", $"ls-dot {(_status.ProjectsMatch == true ? "scene" : "off")}");
                __builder.CloseElement();
                __builder.AddMarkupContent(92, "\r\n                        ");
                __builder.OpenElement(93, "span");
                __builder.AddContent(94, L[MatchKey()]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(95, "\r\n                    ");
                __builder.OpenElement(96, "div");
                __builder.AddAttribute(97, "class", "rd-project-row");
                __builder.OpenElement(98, "span");
                __builder.AddAttribute(99, "class", "ls-dim");
                __builder.AddContent(100, L["ThisServer"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(101, "\r\n                        ");
                __builder.OpenElement(102, "span");
                __builder.AddAttribute(103, "class", "ls-mono");
                __builder.AddContent(104, Display(_status.Local.ProjectName, L["NoProject"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(105, "\r\n                        ");
                __builder.OpenElement(106, "span");
                __builder.AddAttribute(107, "class", "ls-dim");
                __builder.AddContent(108, ModifiedText(_status.Local.ProjectModifiedUtc));
                __builder.CloseElement();
                __builder.AddMarkupContent(109, "\r\n                        ");
                __builder.OpenElement(110, "span");
                __builder.AddAttribute(111, "class", "ls-mono ls-dim");
                // Shows at most the first 12 characters of the hash in lower case.
                __builder.AddContent(112, ShortHash(_status.Local.ProjectHash));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "\r\n                    ");
                __builder.OpenElement(114, "div");
                __builder.AddAttribute(115, "class", "rd-project-row");
                __builder.OpenElement(116, "span");
                __builder.AddAttribute(117, "class", "ls-dim");
                __builder.AddContent(118, L["Partner"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(119, "\r\n                        ");
                __builder.OpenElement(120, "span");
                __builder.AddAttribute(121, "class", "ls-mono");
                // Peer may be null here, so each of these values is passed on as null and rendered
                // as the fallback or an empty string.
                __builder.AddContent(122, Display(_status.Peer?.ProjectName, L["NoProject"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(123, "\r\n                        ");
                __builder.OpenElement(124, "span");
                __builder.AddAttribute(125, "class", "ls-dim");
                __builder.AddContent(126, ModifiedText(_status.Peer?.ProjectModifiedUtc));
                __builder.CloseElement();
                __builder.AddMarkupContent(127, "\r\n                        ");
                __builder.OpenElement(128, "span");
                __builder.AddAttribute(129, "class", "ls-mono ls-dim");
                __builder.AddContent(130, ShortHash(_status.Peer?.ProjectHash));
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(131, "\r\n                    ");
                __builder.OpenElement(132, "div");
                __builder.AddAttribute(133, "class", "rd-actions");
                __builder.OpenElement(134, "button");
                __builder.AddAttribute(135, "class", "ls-btn");
                // Both send buttons share CanSend, so they enable and disable together.
                __builder.AddAttribute(136, "disabled", !CanSend());
                // Each lambda captures its own media flag. False sends the project alone and true
                // adds "?media=true" to the request.
                __builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendProject(false)));
                __builder.AddContent(138, L["SendProject"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(139, "\r\n                        ");
                __builder.OpenElement(140, "button");
                __builder.AddAttribute(141, "class", "ls-btn");
                __builder.AddAttribute(142, "disabled", !CanSend());
                __builder.AddAttribute(143, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SendProject(true)));
                __builder.AddContent(144, L["SendProjectMedia"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(145, "\r\n                        ");
                __builder.OpenElement(146, "span");
                __builder.AddAttribute(147, "class", "ls-dim rd-hint");
                // The hint changes when the partner is currently active, using the same
                // ActiveState check as the node cards.
                __builder.AddContent(148, L[_status.Peer?.State == ActiveState ? "TransferHintOnAir" : "TransferHint"]);
                __builder.CloseElement();
                __builder.CloseElement();
                // Phase 0 hides the transfer block. Phase 1 is packing, 2 is sending with a
                // progress bar, 3 is done and 4 is failed, matching TransferText. Phase 4 adds the
                // "failed" class and phase 3 adds "done".
                if (_status.Transfer.Phase != 0)
                {
                    var phase = _status.Transfer.Phase;
                    __builder.OpenElement(149, "div");
                    __builder.AddAttribute(150, "class", $"rd-transfer {(phase == 4 ? "failed" : phase == 3 ? "done" : null)}");
                    __builder.OpenElement(151, "span");
                    __builder.AddContent(152, TransferText());
                    __builder.CloseElement();
                    if (phase == 2)
                    {
                        __builder.OpenElement(153, "div");
                        __builder.AddAttribute(154, "class", "ls-progress");
                        __builder.OpenElement(155, "i");
                        // The bar width is the percentage itself; for example, a Percent of 42
                        // gives "width:42%".
                        __builder.AddAttribute(156, "style", $"width:{_status.Transfer.Percent}%");
                        __builder.CloseElement();
                        __builder.CloseElement();
                    }

                    __builder.CloseElement();
                }

                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.OpenElement(157, "section");
            __builder.OpenElement(158, "div");
            __builder.AddAttribute(159, "class", "ls-section-head");
            __builder.OpenElement(160, "div");
            __builder.AddAttribute(161, "class", "ls-h3");
            __builder.AddContent(162, L["Settings"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(163, "<span class=\"rule\"></span>");
            __builder.CloseElement();
            __builder.AddMarkupContent(164, "\r\n            ");
            __builder.OpenElement(165, "div");
            __builder.AddAttribute(166, "class", "ls-settings rd-settings");

            __builder.OpenElement(167, "div");
            __builder.AddAttribute(168, "class", "ls-set-row");
            __builder.OpenElement(169, "div");
            __builder.AddAttribute(170, "class", "lbl");
            __builder.AddContent(171, L["Enabled"]);
            __builder.OpenElement(172, "small");
            __builder.AddContent(173, L["EnabledHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(174, "\r\n                    ");
            __builder.OpenElement(175, "button");
            __builder.AddAttribute(176, "class", $"ls-toggle {(_settings.Enabled ? "on" : null)}");
            // The toggle changes only the local copy. Nothing reaches the server until Save is
            // pressed.
            __builder.AddAttribute(177, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _settings.Enabled = !_settings.Enabled));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(178, "\r\n                ");

            __builder.OpenElement(179, "div");
            __builder.AddAttribute(180, "class", "ls-set-row");
            __builder.OpenElement(181, "div");
            __builder.AddAttribute(182, "class", "lbl");
            __builder.AddContent(183, L["RoleLabel"]);
            __builder.OpenElement(184, "small");
            __builder.AddContent(185, L["RoleHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(186, "\r\n                    ");
            __builder.OpenElement(187, "div");
            __builder.AddAttribute(188, "class", "ls-seg");
            __builder.OpenElement(189, "button");
            // The role buttons write 1 or 2 into the settings. EventDetail maps the "started"
            // detail "backup" to 2 and anything else to 1.
            __builder.AddAttribute(190, "class", _settings.Role == 1 ? "active" : null);
            __builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _settings.Role = 1));
            __builder.AddContent(192, L["Role_1"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(193, "\r\n                        ");
            __builder.OpenElement(194, "button");
            __builder.AddAttribute(195, "class", _settings.Role == 2 ? "active" : null);
            __builder.AddAttribute(196, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _settings.Role = 2));
            __builder.AddContent(197, L["Role_2"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(198, "\r\n                ");

            __builder.OpenElement(199, "div");
            __builder.AddAttribute(200, "class", "ls-set-row");
            __builder.OpenElement(201, "div");
            __builder.AddAttribute(202, "class", "lbl");
            __builder.AddContent(203, L["PeerAddress"]);
            __builder.OpenElement(204, "small");
            __builder.AddContent(205, L["PeerAddressHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(206, "\r\n                    ");
            __builder.OpenElement(207, "input");
            __builder.AddAttribute(208, "class", "ls-input alt mono");
            __builder.AddAttribute(209, "placeholder", "192.168.1.20");
            __builder.AddAttribute(210, "value", BindConverter.FormatValue(_settings.PeerAddress));
            // The binder writes the value on the change event, meaning on blur or Enter, not on
            // every keystroke.
            __builder.AddAttribute(211, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.PeerAddress = value, _settings.PeerAddress));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(212, "\r\n                ");

            __builder.OpenElement(213, "div");
            __builder.AddAttribute(214, "class", "ls-set-row");
            __builder.OpenElement(215, "div");
            __builder.AddAttribute(216, "class", "lbl");
            __builder.AddContent(217, L["Port"]);
            __builder.OpenElement(218, "small");
            __builder.AddContent(219, L["PortHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(220, "\r\n                    ");
            __builder.OpenElement(221, "input");
            __builder.AddAttribute(222, "class", "ls-input alt mono short");
            __builder.AddAttribute(223, "type", "number");
            // min and max only guide the browser's number input. The page does not check them
            // itself, and any error code the server returns on save appears through
            // _settingsError.
            __builder.AddAttribute(224, "min", "1024");
            __builder.AddAttribute(225, "max", "65535");
            __builder.AddAttribute(226, "value", BindConverter.FormatValue(_settings.Port, CultureInfo.InvariantCulture));
            // Uses the invariant culture so that number parsing and formatting do not depend on
            // the user's locale.
            __builder.AddAttribute(227, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.Port = value, _settings.Port, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(228, "\r\n                ");

            __builder.OpenElement(229, "div");
            __builder.AddAttribute(230, "class", "ls-set-row");
            __builder.OpenElement(231, "div");
            __builder.AddAttribute(232, "class", "lbl");
            __builder.AddContent(233, L["SharedKey"]);
            __builder.OpenElement(234, "small");
            __builder.AddContent(235, L["SharedKeyHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(236, "\r\n                    ");
            __builder.OpenElement(237, "input");
            __builder.AddAttribute(238, "class", "ls-input alt mono");
            // Rendered as a password field with autocomplete off, so the browser masks the key and
            // does not offer stored values.
            __builder.AddAttribute(239, "type", "password");
            __builder.AddAttribute(240, "autocomplete", "off");
            __builder.AddAttribute(241, "value", BindConverter.FormatValue(_settings.SharedKey));
            __builder.AddAttribute(242, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.SharedKey = value, _settings.SharedKey));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(243, "\r\n                ");

            __builder.OpenElement(244, "div");
            __builder.AddAttribute(245, "class", "ls-set-row");
            __builder.OpenElement(246, "div");
            __builder.AddAttribute(247, "class", "lbl");
            __builder.AddContent(248, L["HeartbeatMs"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(249, "\r\n                    ");
            __builder.OpenElement(250, "input");
            __builder.AddAttribute(251, "class", "ls-input alt mono short");
            __builder.AddAttribute(252, "type", "number");
            __builder.AddAttribute(253, "min", "200");
            __builder.AddAttribute(254, "max", "10000");
            __builder.AddAttribute(255, "step", "100");
            __builder.AddAttribute(256, "value", BindConverter.FormatValue(_settings.HeartbeatMs, CultureInfo.InvariantCulture));
            __builder.AddAttribute(257, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.HeartbeatMs = value, _settings.HeartbeatMs, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(258, "\r\n                ");

            __builder.OpenElement(259, "div");
            __builder.AddAttribute(260, "class", "ls-set-row");
            __builder.OpenElement(261, "div");
            __builder.AddAttribute(262, "class", "lbl");
            __builder.AddContent(263, L["FailoverMs"]);
            __builder.OpenElement(264, "small");
            __builder.AddContent(265, L["FailoverHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(266, "\r\n                    ");
            __builder.OpenElement(267, "input");
            __builder.AddAttribute(268, "class", "ls-input alt mono short");
            __builder.AddAttribute(269, "type", "number");
            __builder.AddAttribute(270, "min", "1000");
            __builder.AddAttribute(271, "max", "120000");
            __builder.AddAttribute(272, "step", "500");
            __builder.AddAttribute(273, "value", BindConverter.FormatValue(_settings.FailoverMs, CultureInfo.InvariantCulture));
            __builder.AddAttribute(274, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.FailoverMs = value, _settings.FailoverMs, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(275, "\r\n                ");

            __builder.OpenElement(276, "div");
            __builder.AddAttribute(277, "class", "ls-set-row");
            __builder.OpenElement(278, "div");
            __builder.AddAttribute(279, "class", "lbl");
            __builder.AddContent(280, L["AutoFailback"]);
            __builder.OpenElement(281, "small");
            __builder.AddContent(282, L["AutoFailbackHint"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(283, "\r\n                    ");
            __builder.OpenElement(284, "button");
            __builder.AddAttribute(285, "class", $"ls-toggle {(_settings.AutoFailback ? "on" : null)}");
            __builder.AddAttribute(286, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _settings.AutoFailback = !_settings.AutoFailback));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(287, "\r\n                ");

            __builder.OpenElement(288, "div");
            // When auto failback is off, the row is dimmed and its input disabled. The stored
            // delay is kept and is still sent with the next save.
            __builder.AddAttribute(289, "class", $"ls-set-row {(_settings.AutoFailback ? null : "disabled")}");
            __builder.OpenElement(290, "div");
            __builder.AddAttribute(291, "class", "lbl");
            __builder.AddContent(292, L["FailbackDelayMs"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(293, "\r\n                    ");
            __builder.OpenElement(294, "input");
            __builder.AddAttribute(295, "class", "ls-input alt mono short");
            __builder.AddAttribute(296, "type", "number");
            __builder.AddAttribute(297, "min", "0");
            __builder.AddAttribute(298, "max", "600000");
            __builder.AddAttribute(299, "step", "1000");
            __builder.AddAttribute(300, "disabled", !_settings.AutoFailback);
            __builder.AddAttribute(301, "value", BindConverter.FormatValue(_settings.FailbackDelayMs, CultureInfo.InvariantCulture));
            __builder.AddAttribute(302, "onchange", EventCallback.Factory.CreateBinder(this, value => _settings.FailbackDelayMs = value, _settings.FailbackDelayMs, CultureInfo.InvariantCulture));
            __builder.SetUpdatesAttributeName("value");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();

            __builder.AddMarkupContent(303, "\r\n            ");
            __builder.OpenElement(304, "div");
            __builder.AddAttribute(305, "class", "rd-actions");
            __builder.OpenElement(306, "button");
            __builder.AddAttribute(307, "class", "ls-btn primary");
            // Save is blocked only while a request is in flight; the form values are not checked
            // here.
            __builder.AddAttribute(308, "disabled", _busy);
            __builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
            __builder.AddContent(310, L["Save"]);
            __builder.CloseElement();
            // Shows the localized error from the last failed save until the next save attempt
            // clears it.
            if (!string.IsNullOrEmpty(_settingsError))
            {
                __builder.OpenElement(311, "span");
                __builder.AddAttribute(312, "class", "rd-error");
                __builder.AddContent(313, _settingsError);
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.CloseElement();

            __builder.OpenElement(314, "section");
            __builder.OpenElement(315, "div");
            __builder.AddAttribute(316, "class", "ls-section-head");
            __builder.OpenElement(317, "div");
            __builder.AddAttribute(318, "class", "ls-h3");
            __builder.AddContent(319, L["Events"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(320, "<span class=\"rule\"></span>");
            __builder.OpenElement(321, "span");
            __builder.AddAttribute(322, "class", "count");
            // The count in the section head shows the number of events in the current snapshot.
            __builder.AddContent(323, _status.Events.Count);
            __builder.CloseElement();
            __builder.CloseElement();
            if (_status.Events.Count == 0)
            {
                __builder.OpenElement(324, "div");
                __builder.AddAttribute(325, "class", "ls-msg");
                __builder.AddContent(326, L["NoEvents"]);
                __builder.CloseElement();
            }
            else
            {
                __builder.OpenElement(327, "div");
                __builder.AddAttribute(328, "class", "ls-table rd-events");
                __builder.OpenElement(329, "div");
                __builder.AddAttribute(330, "class", "ls-table-head rd-event-row");
                __builder.OpenElement(331, "span");
                __builder.AddContent(332, L["EventTime"]);
                __builder.CloseElement();
                __builder.OpenElement(333, "span");
                __builder.AddContent(334, L["EventWhat"]);
                __builder.CloseElement();
                __builder.OpenElement(335, "span");
                __builder.AddContent(336, L["EventDetail"]);
                __builder.CloseElement();
                __builder.CloseElement();
                foreach (var e in _status.Events)
                {
                    __builder.OpenElement(337, "div");
                    // Rows whose Kind is "error" get the "err" class.
                    __builder.AddAttribute(338, "class", $"ls-table-row rd-event-row {(e.Kind == "error" ? "err" : null)}");
                    __builder.OpenElement(339, "span");
                    __builder.AddAttribute(340, "class", "date");
                    // The UTC time is converted to the local time of the process that runs the
                    // component. Day, month and time are shown, without the year.
                    __builder.AddContent(341, e.TimeUtc.ToLocalTime().ToString("dd.MM HH:mm:ss"));
                    __builder.CloseElement();
                    __builder.AddMarkupContent(342, "\r\n                            ");
                    __builder.OpenElement(343, "span");
                    __builder.AddContent(344, L["Event_" + e.Kind]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(345, "\r\n                            ");
                    __builder.OpenElement(346, "span");
                    __builder.AddAttribute(347, "class", "ls-dim ls-ellipsis");
                    // The tooltip keeps the raw detail text, while the cell shows the translated
                    // form from EventDetail.
                    __builder.AddAttribute(348, "title", e.Detail);
                    __builder.AddContent(349, EventDetail(e));
                    __builder.CloseElement();
                    __builder.CloseElement();
                }

                __builder.CloseElement();
            }

            __builder.CloseElement();
        }

        // The toast is rendered outside the status branches, so it also appears while the page is
        // loading or unavailable.
        if (_notice is not null)
        {
            __builder.OpenElement(350, "div");
            __builder.AddAttribute(351, "class", "ls-toast-host");
            __builder.OpenElement(352, "div");
            __builder.AddAttribute(353, "class", $"ls-toast {(_noticeIsError ? "danger" : "ok")}");
            __builder.AddAttribute(354, "role", "status");
            __builder.OpenElement(355, "span");
            __builder.AddContent(356, _notice);
            __builder.CloseElement();
            __builder.AddMarkupContent(357, "\r\n                ");
            __builder.OpenElement(358, "button");
            __builder.AddAttribute(359, "class", "close");
            // Closing only clears the text. This is the only way an error notice goes away, since
            // the loop clears success notices only.
            __builder.AddAttribute(360, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => _notice = null));
            __builder.AddAttribute(361, "aria-label", "close");
            __builder.AddMarkupContent(362, "×");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    /// <summary>
    /// Fetches status first and then settings, one after the other. The component renders Loading
    /// before these awaits complete.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await Refresh();
        await LoadSettings();
    }

    /// <summary>
    /// OnAfterRender does not run during prerendering, so polling starts only in a live interactive
    /// render, and only once.
    /// </summary>
    protected override void OnAfterRender(bool firstRender)
    {
        if (!firstRender)
        {
            return;
        }

        _timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // The loop task is not awaited here; it is stored for DisposeAsync.
        _loopTask = UpdateLoop();
    }

    private async Task UpdateLoop()
    {
        // WaitForNextTickAsync returns false once the timer is disposed, which ends the loop. The
        // null check covers disposal that happens before the next read of _timer.
        while (_timer is not null && await _timer.WaitForNextTickAsync())
        {
            // An exception from one tick is dropped and the loop waits for the next tick, so a
            // single failed update does not stop polling.
            try
            {
                await Refresh();
                // Only non-error notices expire. For example, a notice shown with _noticeUntil set
                // four seconds ahead is cleared on the first tick after that time.
                if (_notice is not null && !_noticeIsError && DateTime.UtcNow > _noticeUntil)
                {
                    _notice = null;
                }

                // The loop resumes outside the renderer's context, so the re-render request is
                // marshalled through InvokeAsync.
                await InvokeAsync(StateHasChanged);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// Refresh only updates fields and does not request a render. Callers rely on the loop's
    /// StateHasChanged or on the automatic render after an event handler.
    /// </summary>
    private async Task Refresh()
    {
        try
        {
            // The relative URL is resolved against the injected client's base address.
            _status = await Http.GetFromJsonAsync<RedundancyController.StatusDto>("api/redundancy/status");
            _unavailable = _status is null;
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Redundancy status is unavailable");
            _unavailable = true;
        }
    }

    /// <summary>
    /// If loading fails, the form keeps its current values, which are the defaults on first load.
    /// Unlike the status fetch, this does not set _unavailable.
    /// </summary>
    private async Task LoadSettings()
    {
        try
        {
            // A JSON null body falls back to a default settings object, so _settings is never
            // null.
            _settings = await Http.GetFromJsonAsync<RedundancyController.SettingsDto>("api/redundancy/settings")
                        ?? new RedundancyController.SettingsDto();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Redundancy settings are unavailable");
        }
    }

    /// <summary>
    /// Clears the old error, marks the page busy, posts the whole form and, on success, adopts the
    /// server's echo and refreshes. The finally block clears busy on every path.
    /// </summary>
    private async Task SaveSettings()
    {
        _settingsError = null;
        _busy = true;
        try
        {
            var response = await Http.PostAsJsonAsync("api/redundancy/settings", _settings);
            if (response.IsSuccessStatusCode)
            {
                // The server's response replaces the local copy. If the body is null, the values
                // that were sent are kept.
                _settings = await response.Content.ReadFromJsonAsync<RedundancyController.SettingsDto>() ?? _settings;
                Show(L["Saved"], isError: false);
                // The refresh updates _status.Settings, which controls the sections that depend on
                // Enabled and the summary.
                await Refresh();
            }
            else
            {
                var code = await ErrorCode(response);
                // The code is appended to "Err_". An unreadable body has already been turned into
                // "request-failed" by ErrorCode.
                _settingsError = L["Err_" + code];
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Failed to save redundancy settings");
            // A transport failure or exception uses the same key that ErrorCode returns as its
            // fallback.
            _settingsError = L["Err_request-failed"];
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Takes the output over on this node and shows the TakenOver text on success.
    /// </summary>
    private Task TakeOver() => Post("api/redundancy/takeover", L["TakenOver"]);

    /// <summary>
    /// Gives the output back and shows the Released text on success.
    /// </summary>
    private Task Release() => Post("api/redundancy/release", L["Released"]);

    /// <summary>
    /// The media flag becomes a query value of exactly "true" or "false".
    /// </summary>
    private Task SendProject(bool media) =>
        Post("api/redundancy/send-project?media=" + (media ? "true" : "false"), L["TransferStarted"]);

    /// <summary>
    /// Posts with no body. The status is refreshed after both a success and an error response, but
    /// not after an exception. The finally block always clears busy.
    /// </summary>
    private async Task Post(string url, string okText)
    {
        _busy = true;
        try
        {
            var response = await Http.PostAsync(url, null);
            if (response.IsSuccessStatusCode)
            {
                // Success notices expire through the update loop.
                Show(okText, isError: false);
            }
            else
            {
                var code = await ErrorCode(response);
                // Error notices stay until the user closes them.
                Show(L["Err_" + code], isError: true);
            }

            await Refresh();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "Redundancy request failed: {Url}", url);
            Show(L["Err_request-failed"], isError: true);
        }
        finally
        {
            _busy = false;
        }
    }

    // The redundancy controller returns a stable error code; show its translated
    // form instead of a raw exception message.
    private static async Task<string> ErrorCode(HttpResponseMessage response)
    {
        // Reads the body as ErrorDto. A body whose Error field holds a code x leads to the "Err_x"
        // key. A body that is not JSON throws and ends in the catch.
        try
        {
            var body = await response.Content.ReadFromJsonAsync<RedundancyController.ErrorDto>();
            // The fallback covers both a null body and an empty Error. After the check, body and
            // its Error field are known to be non-null.
            return string.IsNullOrEmpty(body?.Error) ? "request-failed" : body.Error;
        }
        catch
        {
            // Any failure while reading the body yields the generic code, so callers always get a
            // key suffix.
            return "request-failed";
        }
    }

    /// <summary>
    /// Replaces any current notice. For example, a notice shown at 12:00:00.5 UTC expires at
    /// 12:00:04.5, and the loop clears it on the next tick after that if it is not an error.
    /// </summary>
    private void Show(string text, bool isError)
    {
        _notice = text;
        _noticeIsError = isError;
        _noticeUntil = DateTime.UtcNow.AddSeconds(4);
    }

    /// <summary>
    /// Sending needs no request in flight, a loaded status with the peer online, and a local
    /// project hash. Phases 1 and 2 mean a transfer is running, so they block a new send; phases 3
    /// and 4 allow another one.
    /// </summary>
    private bool CanSend() => !_busy
        && _status is { PeerOnline: true }
        && !string.IsNullOrEmpty(_status.Local.ProjectHash)
        && _status.Transfer.Phase is not (1 or 2);

    // Phrased around who controls the output (the active node sends Art-Net),
    // not around the raw “active/backup” roles.
    private string OnAirSummaryKey()
    {
        // _status is non-null here, because this method is called only from the render branch that
        // has already checked it.
        if (_status!.Local.State == ActiveState)
        {
            return "Summary_LocalOnAir";
        }

        // The peer counts as on air only if it reports the active state and is online. An active
        // state from a peer that has since gone offline gives "Summary_NobodyOnAir".
        return _status.Peer?.State == ActiveState && _status.PeerOnline ? "Summary_PeerOnAir" : "Summary_NobodyOnAir";
    }

    /// <summary>
    /// Maps the nullable ProjectsMatch to three keys: true, false, and null for unknown.
    /// </summary>
    private string MatchKey() =>
        _status!.ProjectsMatch is { } match
            ? (match ? "ProjectsMatch" : "ProjectsDiffer")
            : "ProjectsUnknown";

    private string MatchClass() =>
        _status!.ProjectsMatch is { } match
            ? (match ? "ok" : "differ")
            : "unknown";

    /// <summary>
    /// FileName is assumed set in phases 1 to 3. Phase 4 nests a translated error inside the failed
    /// message, and any other phase gives an empty string.
    /// </summary>
    private string TransferText()
    {
        var t = _status!.Transfer;
        return t.Phase switch
        {
            1 => L["Transfer_Packing", t.FileName!],
            2 => L["Transfer_Sending", t.FileName!, t.Percent, Mb(t.BytesSent), Mb(t.BytesTotal)],
            3 => L["Transfer_Done", t.FileName!],
            4 => L["Transfer_Failed", L["Err_" + t.Error]],
            _ => string.Empty
        };
    }

    /// <summary>
    /// Converts bytes to mebibytes with at most one decimal in the invariant culture. For example,
    /// 1,572,864 bytes gives "1.5" and 1,000,000 bytes gives "1".
    /// </summary>
    private static string Mb(long bytes) => (bytes / (1024.0 * 1024.0)).ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// Both null and empty values show the fallback.
    /// </summary>
    private static string Display(string? value, string fallback) => string.IsNullOrEmpty(value) ? fallback : value;

    /// <summary>
    /// Keeps at most 12 characters and lower-cases them. For example, "ABCDEF0123456789" gives
    /// "abcdef012345", and a shorter hash is kept whole.
    /// </summary>
    private static string ShortHash(string? hash)
        => string.IsNullOrEmpty(hash) ? string.Empty : hash[..Math.Min(12, hash.Length)].ToLowerInvariant();

    /// <summary>
    /// Unlike the event table, this includes the year. A null time gives an empty string, not the
    /// localized text.
    /// </summary>
    private string ModifiedText(DateTime? utc) =>
        utc is null ? string.Empty : L["Modified", utc.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm:ss")];

    /// <summary>
    /// With a day or more it shows days plus hours and minutes, otherwise hours, minutes and
    /// seconds. For example, 90061 seconds gives "1d 01:01" and 3725 seconds gives "01:02:05".
    /// </summary>
    private static string Uptime(long seconds)
    {
        var time = TimeSpan.FromSeconds(seconds);
        return time.Days > 0
            ? $"{time.Days}d {time.Hours:00}:{time.Minutes:00}"
            : $"{time.Hours:00}:{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Turns raw event details into localized text, case by case by Kind. Kinds not listed here
    /// show their detail as is.
    /// </summary>
    private string EventDetail(RedundancyController.EventDto e)
    {
        if (e.Kind == "state")
        {
            // Splits at the first colon only, so a detail "standby:x" gives state 3 and reason x,
            // and any later colons stay in the reason.
            var parts = e.Detail.Split(':', 2);
            var state = parts[0] switch
            {
                "active" => ActiveState,
                "standby" => 3,
                "starting" => 1,
                _ => 0
            };
            // Without a reason part, only the state text is shown, with no separator.
            var reason = parts.Length > 1 ? L["Reason_" + parts[1]] : string.Empty;
            return L["State_" + state] + (reason.Length > 0 ? " · " + reason : string.Empty);
        }

        // A "manual" detail maps to the manual standby note; any other detail is treated as a
        // reason code.
        if (e.Kind is "yield-sent" or "yield-received")
        {
            return e.Detail == "manual" ? L["ManualStandbyNote"] : L["Reason_" + e.Detail];
        }

        if (e.Kind == "error" && e.Detail.StartsWith("transfer:"))
        {
            // Removes the "transfer:" prefix and uses the rest as an error code, so "transfer:x"
            // becomes the "Err_x" key.
            return L["Err_" + e.Detail["transfer:".Length..]];
        }

        if (e.Kind == "error" && e.Detail == "same-role")
        {
            return L["SameRoleWarning"];
        }

        if (e.Kind == "started")
        {
            // Only "backup" gives role 2; every other detail gives role 1.
            return L["Role_" + (e.Detail == "backup" ? 2 : 1)];
        }

        return e.Detail;
    }

    /// <summary>
    /// Returns a fragment that has its own sequence numbers starting at 0. Its closure reads
    /// _status when it is rendered, not when it is created.
    /// </summary>
    private RenderFragment RenderNode(RedundancyController.NodeDto? node, bool local)
    {
        return __builder =>
        {
            // The local card is always reachable. The peer card is reachable only while the status
            // says the peer is online.
            var reachable = local || (_status?.PeerOnline ?? false);
            var state = node?.State ?? 0;
            // Art-Net counts as sending only if the node is reachable and reports it running, so
            // an offline peer never looks like it is sending.
            var sending = reachable && (node?.ArtNetRunning ?? false);

            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", $"rd-node {(local ? "local" : "peer")} {(reachable ? null : "offline")}");

            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "rd-node-head");
            __builder.OpenElement(4, "div");
            __builder.OpenElement(5, "div");
            __builder.AddAttribute(6, "class", "ls-eyebrow");
            __builder.AddContent(7, L[local ? "ThisServer" : "Partner"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(8, "\r\n                    ");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "rd-host");
            // Without a node record, the card shows the configured peer address, or NeverSeen if
            // none is set.
            __builder.AddContent(11, node is null ? Display(_status?.Settings.PeerAddress, L["NeverSeen"]) : node.Host);
            __builder.CloseElement();
            // The separate address line appears only on the peer card and only when an address is
            // known.
            if (node is not null && !local && !string.IsNullOrEmpty(node.Address))
            {
                __builder.OpenElement(12, "div");
                __builder.AddAttribute(13, "class", "ls-dim ls-mono");
                __builder.AddContent(14, node.Address);
                __builder.CloseElement();
            }

            __builder.CloseElement();

            if (node is not null)
            {
                __builder.OpenElement(15, "span");
                __builder.AddAttribute(16, "class", "rd-role");
                __builder.AddContent(17, L["Role_" + node.Role]);
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(18, "\r\n            ");
            __builder.OpenElement(19, "div");
            // Both the live and the idle labels are always rendered, and the "is-idle" class
            // chooses which one is visible. The aria-label carries the actual text, because the
            // visual row is hidden from assistive technology.
            __builder.AddAttribute(20, "class", $"rd-onair {(sending ? null : "is-idle")}");
            __builder.AddAttribute(21, "role", "status");
            __builder.AddAttribute(22, "aria-label", L[sending ? "State_2" : "NoSending"]);
            __builder.AddMarkupContent(23, "<div class=\"rd-onair__glow\" aria-hidden=\"true\"><div class=\"rd-onair__halo\"></div></div>\r\n                ");
            __builder.OpenElement(24, "div");
            __builder.AddAttribute(25, "class", "rd-onair__stream");
            __builder.AddAttribute(26, "aria-hidden", "true");
            // The count of 18 fixes the number of particles. Their positions come from the index
            // alone.
            for (var i = 0; i < 18; i++)
            {
                __builder.OpenElement(27, "span");
                __builder.AddAttribute(28, "class", "rd-onair__particle");
                // For example, i = 1 gives top 45%, a 2px size, a 6.9s duration and a -0.62s
                // delay. i = 0 gives top 8%, a 3px size, 5.5s and a delay of 0.00s.
                __builder.AddAttribute(29, "style", ParticleStyle(i));
                __builder.CloseElement();
            }

            __builder.CloseElement();
            __builder.AddMarkupContent(30, "\r\n                ");
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "rd-onair__row");
            __builder.AddAttribute(33, "aria-hidden", "true");
            __builder.OpenElement(34, "div");
            __builder.AddAttribute(35, "class", "rd-onair__left");
            __builder.AddMarkupContent(36, "<span class=\"rd-onair__leds\"><span class=\"rd-onair__led--live\"></span>\r\n                            <span class=\"rd-onair__led--idle\"></span></span>\r\n                        ");
            __builder.OpenElement(37, "span");
            __builder.AddAttribute(38, "class", "rd-onair__stack rd-onair__label");
            __builder.OpenElement(39, "span");
            __builder.AddContent(40, L["State_2"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\r\n                            ");
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "class", "is-off");
            __builder.AddContent(44, L["NoSending"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\r\n                    ");
            __builder.OpenElement(46, "div");
            __builder.AddAttribute(47, "class", "rd-onair__meta");
            __builder.OpenElement(48, "span");
            __builder.AddAttribute(49, "class", "rd-onair__stack");
            __builder.OpenElement(50, "span");
            __builder.AddContent(51, L["ArtNetSending"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(52, "\r\n                            ");
            __builder.OpenElement(53, "span");
            __builder.AddAttribute(54, "class", "is-off");
            __builder.AddContent(55, L["ArtNetPaused"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(56, "\r\n                        ");
            __builder.AddMarkupContent(57, "<span class=\"rd-onair__eth\"><span class=\"rd-onair__eth-item\"><span class=\"rd-onair__eth-led\"></span><span class=\"rd-onair__eth-cap\">LINK</span></span>\r\n                            <span class=\"rd-onair__eth-item\"><span class=\"rd-onair__eth-led rd-onair__eth-led--act\"></span><span class=\"rd-onair__eth-cap\">ACT</span></span></span>\r\n                        ");
            __builder.OpenElement(58, "strong");
            __builder.AddAttribute(59, "class", "rd-onair__stack");
            __builder.OpenElement(60, "span");
            // A null node shows a rate of 0 in the live label.
            __builder.AddContent(61, L["ArtNetRate", node?.ArtNetTicksPerSecond ?? 0]);
            __builder.CloseElement();
            __builder.AddMarkupContent(62, "\r\n                            ");
            __builder.OpenElement(63, "span");
            __builder.AddAttribute(64, "class", "is-off");
            __builder.AddContent(65, L["ArtNetRate", "—"]);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(66, "\r\n            ");
            __builder.OpenElement(67, "div");
            // The state number becomes part of the class, for example "s2", and an unreachable
            // card adds "off".
            __builder.AddAttribute(68, "class", $"rd-state s{state} {(reachable ? null : "off")}");
            __builder.AddContent(69, L["State"]);
            __builder.AddContent(70, ": ");
            // An unreachable card shows Offline if the peer has been seen before and NeverSeen
            // otherwise. A reachable card shows the localized state.
            __builder.AddContent(71, L[!reachable ? (_status?.PeerKnown ?? false ? "Offline" : "NeverSeen") : "State_" + state]);
            __builder.CloseElement();

            if (node is not null)
            {
                __builder.OpenElement(72, "dl");
                __builder.AddAttribute(73, "class", "rd-kv");
                if (!local)
                {
                    __builder.OpenElement(74, "dt");
                    __builder.AddContent(75, L["LastHeartbeat"]);
                    __builder.CloseElement();
                    __builder.AddMarkupContent(76, "\r\n                        ");
                    __builder.OpenElement(77, "dd");
                    // Silent seconds are shown with at most one decimal in the invariant culture.
                    // A peer that was never seen shows the NeverSeen text instead.
                    __builder.AddContent(78, _status?.PeerLastSeenUtc is null ? L["NeverSeen"] : L["SecondsAgo", _status.PeerSilentSeconds.ToString("0.#", CultureInfo.InvariantCulture)]);
                    __builder.CloseElement();
                }

                __builder.AddMarkupContent(79, "<dt>Art-Net</dt>\r\n                    ");
                __builder.OpenElement(80, "dd");
                __builder.AddAttribute(81, "class", $"rd-onair__stack rd-artnet-value {(sending ? null : "is-idle")}");
                // The screen reader text follows the sending flag, while the two visual spans
                // below are hidden from it.
                __builder.AddAttribute(82, "aria-label", sending ? L["Sending", node.ArtNetTicksPerSecond] : L["NotSending"]);
                __builder.OpenElement(83, "span");
                __builder.AddAttribute(84, "aria-hidden", "true");
                __builder.AddContent(85, L["Sending", node.ArtNetTicksPerSecond]);
                __builder.CloseElement();
                __builder.AddMarkupContent(86, "\r\n                        ");
                __builder.OpenElement(87, "span");
                __builder.AddAttribute(88, "class", "is-off");
                __builder.AddAttribute(89, "aria-hidden", "true");
                __builder.AddContent(90, L["NotSending"]);
                __builder.CloseElement();
                __builder.CloseElement();
                __builder.AddMarkupContent(91, "\r\n                    ");
                __builder.OpenElement(92, "dt");
                __builder.AddContent(93, L["Project"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(94, "\r\n                    ");
                __builder.OpenElement(95, "dd");
                __builder.AddAttribute(96, "class", "ls-ellipsis");
                __builder.AddAttribute(97, "title", node.ProjectPath);
                // The full project path is in the tooltip, and the cell shows only the name or the
                // NoProject text.
                __builder.AddContent(98, Display(node.ProjectName, L["NoProject"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(99, "\r\n                    ");
                __builder.OpenElement(100, "dt");
                __builder.AddContent(101, L["Playing"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(102, "\r\n                    ");
                __builder.OpenElement(103, "dd");
                __builder.AddAttribute(104, "class", "ls-ellipsis");
                __builder.AddContent(105, Display(node.Playing, L["Nothing"]));
                __builder.CloseElement();
                __builder.AddMarkupContent(106, "\r\n                    ");
                __builder.AddMarkupContent(107, "<dt>FPS</dt>\r\n                    ");
                __builder.OpenElement(108, "dd");
                __builder.AddContent(109, node.Fps);
                __builder.CloseElement();
                __builder.AddMarkupContent(110, "\r\n                    ");
                __builder.OpenElement(111, "dt");
                __builder.AddContent(112, L["Version"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(113, "\r\n                    ");
                __builder.OpenElement(114, "dd");
                __builder.AddAttribute(115, "class", "ls-mono");
                __builder.AddContent(116, node.Version);
                __builder.CloseElement();
                __builder.AddMarkupContent(117, "\r\n                    ");
                __builder.OpenElement(118, "dt");
                __builder.AddContent(119, L["Uptime"]);
                __builder.CloseElement();
                __builder.AddMarkupContent(120, "\r\n                    ");
                __builder.OpenElement(121, "dd");
                __builder.AddAttribute(122, "class", "ls-mono");
                // Uptime arrives in seconds and is formatted by Uptime.
                __builder.AddContent(123, Uptime(node.UptimeSeconds));
                __builder.CloseElement();
                __builder.CloseElement();
            }

            __builder.CloseElement();
        };
    }

    // Deterministic values keep the field looking the same on every render.
    private static string ParticleStyle(int i) => FormattableString.Invariant(
        $"top:{8 + (i * 37) % 80}%;width:{(i % 3 == 0 ? 3 : 2)}px;height:{(i % 3 == 0 ? 3 : 2)}px;animation-duration:{5.5 + (i % 5) * 1.4:0.0}s;animation-delay:{-i * 0.62:0.00}s");

    /// <summary>
    /// Disposing the timer makes a pending wait return false, so the loop exits. Setting the timer
    /// to null stops a loop that has not read it yet. Awaiting the task means the loop has finished
    /// before disposal completes, and any exception from it is dropped.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _timer?.Dispose();
        _timer = null;
        if (_loopTask is not null)
        {
            try
            {
                await _loopTask;
            }
            catch
            {
                // The loop is cancelled by disposing the timer.
            }

            // Clearing the reference makes a second dispose call skip the await.
            _loopTask = null;
        }
    }
}
