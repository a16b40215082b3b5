using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Permissions;
using NorraNia.Events;
using TorveRiaWPFControls.ViewModel;
using Prism.Events;
using System;
using System.Collections.Generic;

namespace TorveRia.Mcp.Commands;

/// <summary>
/// Undoable edit of DMX addresses. One revert restores every element's
/// original universe and address.
///
/// When an element has a view-model, the change goes through the view-model
/// so the patch grid stays in step with the model. Otherwise the model is
/// written directly. After each pass the port bitmaps are refreshed, the
/// out-of-range flags are rechecked and <c>AddressChangedEvent</c> is published.
/// </summary>
public sealed class FixtureAddressCommand : GlobalUndoRelayCommand
{
    public override string CommandName { get; set; } = "mcp: set fixture address";

    private readonly List<Entry> _entries = new();
    private readonly IEventAggregator _events;
    private bool _disposed;

    private sealed record Entry(
        IBaseFixturePatchElement Element,
        IBasePatchElementViewModel Vm,
        int OldAddress,
        int OldUniverse,
        int NewAddress,
        int NewUniverse);

    public FixtureAddressCommand(IEventAggregator events)
    {
        _events = events ?? throw new ArgumentNullException(nameof(events));
    }

    /// <summary>
    /// Queues a move. Pass null for an unchanged axis. <paramref name="vm"/> should be the
    /// element's own view-model so the grid and bitmaps update. It may be null, in which
    /// case the model is written directly.
    /// </summary>
    public void Add(IBaseFixturePatchElement element, IBasePatchElementViewModel vm,
        int? newAddress, int? newUniverse)
    {
        if (element is null)
            throw new ArgumentNullException(nameof(element));
        // Old values are captured when the move is queued, not at execute time, so undo restores
        // the state seen by Add. A null axis stores the current value as the new one, so applying
        // that axis writes back what it already held.
        _entries.Add(new Entry(
            element,
            vm,
            element.StartAddress,
            element.StartUniverse,
            newAddress ?? element.StartAddress,
            newUniverse ?? element.StartUniverse));
    }

    public int Count => _entries.Count;

    public override bool CanExecute(object? parameter)
    {
        return !_disposed && _entries.Count > 0;
    }

    protected override void ExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        // Entries are applied in queue order, so an element added twice ends at its last queued
        // target, and undo ends at its first queued original.
        foreach (var e in _entries)
            Apply(e, e.NewAddress, e.NewUniverse);
        Publish();
    }

    protected override void UnExecuteOverride(object? parameter)
    {
        ThrowIfDisposed();
        // Undo walks the same order, so for a duplicated element the first entry's old values are
        // written last.
        foreach (var e in _entries)
            Apply(e, e.OldAddress, e.OldUniverse);
        Publish();
    }

    private static void Apply(Entry e, int address, int universe)
    {
        var vm = e.Vm;
        if (vm is not null)
        {
            // Via the VM so the grid cell follows. Universe first, then address.
            if (vm.StartUniverse != universe)
                vm.StartUniverse = universe;
            // Equal values are skipped so the view-model raises no change for an axis that did not
            // move.
            if (vm.StartAddress != address)
                vm.StartAddress = address;
            return;
        }
        // No view-model to keep in sync, straight to the model.
        e.Element.StartUniverse = universe;
        e.Element.StartAddress = address;
    }

    private void Publish()
    {
        var ports = new List<IPhysicalPort>();
        var elements = new List<IBasePatchElement>();
        foreach (var e in _entries)
        {
            elements.Add(e.Element);
            // Each port is listed once even when several queued elements share it.
            if (e.Element.Port is not null && !ports.Contains(e.Element.Port))
                ports.Add(e.Element.Port);

            var portVm = e.Vm?.PortViewModel;
            if (portVm is not null)
            {
                portVm.UpdateBitmap();
                portVm.DeviceViewModel?.UpdateIsOutOfRange();
            }
        }
        // One event per pass, carrying every queued element, whether or not its values changed.
        _events.GetEvent<AddressChangedEvent>()
            .Publish(new AddressChangedEventArgs(ports, elements));
    }

    protected override void Dispose(bool disposing)
    {
        _disposed = true;
        base.Dispose(disposing);
    }
}
