using TorveRia.Common;
using TorveRia.Common.Enums;
using TorveRia.Mcp.Permissions;
using NorraNia.ArtNet;
using TorveRiaWPFControls.ViewModel.ArtNet;
using System;

namespace TorveRia.Mcp.Commands;

/// <summary>
/// Undoable edit of an Art-Net port's mode (Single/Extended universe) and
/// universe override. Patched fixture addresses are handled by
/// <see cref="FixtureAddressCommand"/>.
///
/// The mode and override are written on the port model. Any change of the
/// port's start universe is then applied to the start universe of every
/// fixture on the port, and the port view-model and converter are refreshed
/// (bitmap, universe duplicates, out-of-range flags). Only an Art-Net port
/// can be the target.
///
/// Undo reverts the mode and the override and shifts the fixtures back by the
/// resulting change of the start universe.
/// </summary>
public sealed class PortSettingsCommand : GlobalUndoRelayCommand
{
    private readonly BaseArtNetConverterViewModel _converter;
    private readonly IPortViewModel _portVm;
    private readonly ArtNetPhysicalPort _port;
    private readonly PhysicalPortMode _oldMode;
    private readonly int? _oldOverride;
    private readonly PhysicalPortMode _newMode;
    private readonly int? _newOverride;
    private bool _disposed;

    public override string CommandName { get; set; } = "mcp: port settings";

    /// <param name="newMode">null = keep the current mode.</param>
    /// <param name="newOverride">null = keep the current override, unless <paramref name="clearOverride"/> is set.</param>
    /// <param name="clearOverride">true = remove the override.</param>
    public PortSettingsCommand(
        BaseArtNetConverterViewModel converter,
        IPortViewModel portVm,
        PhysicalPortMode? newMode,
        int? newOverride,
        bool clearOverride)
    {
        _converter = converter ?? throw new ArgumentNullException(nameof(converter));
        _portVm = portVm ?? throw new ArgumentNullException(nameof(portVm));
        // Only the Art-Net port type carries the mode and override this command edits, so other
        // ports fail here before any state is captured.
        _port = portVm.Port as ArtNetPhysicalPort
            ?? throw new McpToolException("port is not an Art-Net port", nameof(portVm));

        _oldMode = _port.PortMode;
        _oldOverride = _port.UniverseOverride;
        _newMode = newMode ?? _oldMode;
        // clearOverride wins over newOverride; with neither, the current override is kept.
        _newOverride = clearOverride ? null : newOverride ?? _oldOverride;
    }

    /// <summary>
    /// False when neither the mode nor the override would change.
    /// </summary>
    public bool HasEffect2 =>
        _oldMode != _newMode || _oldOverride != _newOverride;

    /// <summary>
    /// Execution is allowed even when HasEffect2 is false; Apply then finds a zero shift and only
    /// refreshes the views.
    /// </summary>
    public override bool CanExecute(object? parameter) => !_disposed;

    protected override void ExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        Apply(_newMode, _newOverride);
    }

    protected override void UnExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        Apply(_oldMode, _oldOverride);
    }

    private void Apply(PhysicalPortMode mode, int? universeOverride)
    {
        // Mode first, then the override; the shift is the change of the
        // port's effective start universe across both.
        var oldBase = _port.StartUniverse1;
        _port.PortMode = mode;
        _port.UniverseOverride = universeOverride;
        var newBase = _port.StartUniverse1;
        var shift = newBase - oldBase;

        // Move the fixtures patched on this port along with the new base.
        if (shift != 0)
        {
            // Only fixtures listed on the port view-model are shifted; their addresses are left
            // unchanged.
            foreach (var fixtureVm in _portVm.Fixtures)
            {
                fixtureVm.BasePatchElement.StartUniverse += shift;
                fixtureVm.RaiseAll();
            }
        }

        _portVm.UpdateBitmap();
        _portVm.RaiseAll();
        // Duplicate and out-of-range checks run over the whole converter, because moving one
        // port's universes can clash with other ports.
        _converter.UpdateUniverseDuplicates();
        _converter.UpdateIsOutOfRange();
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);
    }
}
