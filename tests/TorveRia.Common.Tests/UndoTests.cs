/*
 * Tests CommandsManager: undo and redo move the dirty flag against the save point, nested batches
 * make one undo step, a cancelled batch records nothing but keeps its changes, a new step clears
 * redo, a step with no effect is not recorded, and history eviction keeps the dirty flag honest.
 * Set builds a command that writes the new value through the given action.
 */
using TorveRia.Common;

namespace TorveRia.Common.Tests;

public class UndoTests
{
    /// <summary>
    /// The command writes "to" on execute and "from" on undo through the same action.
    /// </summary>
    private static ValueChangeCommand Set(Action<object> write, int from, int to) => new(write, from, to, "set");

    [Fact]
    public void Undo_redo_follow_the_save_point()
    {
        var manager = new CommandsManager();
        int x = 0;
        manager.Execute(Set(v => x = (int)v, 0, 5));
        Assert.Equal(5, x);
        Assert.True(manager.IsDirty);

        manager.MarkSaved();
        Assert.False(manager.IsDirty);

        manager.Undo();
        Assert.Equal(0, x);
        Assert.True(manager.IsDirty);

        manager.Redo();
        Assert.Equal(5, x);
        // Redo returns to the saved step, so the project is clean again.
        Assert.False(manager.IsDirty);
    }

    [Fact]
    public void Nested_batch_is_one_step_and_cancel_records_nothing()
    {
        var manager = new CommandsManager();
        int a = 0, b = 0;
        manager.BeginBatch("gesture");
        manager.Execute(Set(v => a = (int)v, 0, 1));
        manager.BeginBatch("inner");
        manager.Execute(Set(v => b = (int)v, 0, 2));
        // Ending the inner batch returns false and only the outer one closes the step, so both
        // changes form one undo step.
        Assert.False(manager.EndBatch());
        Assert.True(manager.EndBatch());

        Assert.Single(manager.UndoStack);
        manager.Undo();
        Assert.Equal((0, 0), (a, b));

        manager.BeginBatch("dropped");
        manager.Execute(Set(v => a = (int)v, 0, 3));
        manager.CancelBatch();
        Assert.Empty(manager.UndoStack);
        // Cancelling drops the record but does not undo the change, so the value stays 3.
        Assert.Equal(3, a);
    }

    [Fact]
    public void Cancelled_batch_leaves_its_changes_dirty()
    {
        var manager = new CommandsManager();
        int a = 0;
        manager.BeginBatch("dropped");
        manager.Execute(Set(v => a = (int)v, 0, 3));
        manager.CancelBatch();
        // The change is still applied after the cancel, so the project counts as changed.
        Assert.True(manager.IsDirty);
    }

    [Fact]
    public void New_step_after_undo_drops_redo_and_no_effect_is_not_recorded()
    {
        var manager = new CommandsManager();
        int x = 0;
        manager.Execute(Set(v => x = (int)v, 0, 1));
        manager.Undo();
        manager.Execute(Set(v => x = (int)v, 0, 7));
        Assert.Empty(manager.RedoStack);

        // From and to are equal, so the command changes nothing and no undo step is added.
        manager.Execute(Set(v => x = (int)v, 7, 7));
        Assert.Single(manager.UndoStack);
    }

    [Fact]
    public void Saved_step_evicted_from_history_keeps_project_dirty_until_undone_to_it()
    {
        // With a limit of 1, the next step pushes the saved step out of the undo history.
        var manager = new CommandsManager { HistoryLimit = 1 };
        int x = 0;
        manager.Execute(Set(v => x = (int)v, 0, 1));
        manager.MarkSaved();
        manager.Execute(Set(v => x = (int)v, 1, 2));
        Assert.True(manager.IsDirty);
        manager.Undo();
        Assert.Equal(1, x);
        // Undoing back to the saved value counts as clean even though the saved step itself was
        // evicted.
        Assert.False(manager.IsDirty);
    }
}
