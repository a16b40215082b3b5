/*
 * Exposes one scene item's transform as nine per-axis values for a property panel: position in
 * meters, converted to and from scene units through SceneUnits, and rotation and scale as stored.
 * Each setter rebuilds the whole vector with one component replaced. It then sends old and new
 * vectors to the global commands manager as a ValueChangeCommand, whose delegate writes the vector
 * back and raises the item's Transform change. A static depth counter, local to each async flow,
 * records how many OnlyThisItem scopes are open, and IsOnlyThisItem reports it to callers.
 */
using System;
using System.Threading;
using NorraNia;
using OpenTK.Mathematics;
using TorveRia.Common;

namespace TorveRiaWPFControls.PropertyView
{
    /// <summary>
    /// The transform fields of the Properties panel for one scene object: position in meters, rotation
    /// in degrees, scale in percent. Each set is one undoable step (a batch joins them).
    /// </summary>
    public sealed class SceneItemTransformFields
    {
        /// <summary>
        /// AsyncLocal gives each logical call flow its own count: a scope opened in one flow stays
        /// visible across its awaits but is not seen by unrelated flows.
        /// </summary>
        private static readonly AsyncLocal<int> OnlyThisItemDepth = new();
        private readonly SceneItem _item;

        private SceneItemTransformFields(SceneItem item)
        {
            _item = item;
        }

        public static SceneItemTransformFields For(SceneItem item) => new SceneItemTransformFields(item);

        /// <summary>
        /// While the returned scope is open, a field edit applies to its own item only and not, as in
        /// the panel, to every selected object.
        /// </summary>
        public static IDisposable OnlyThisItem()
        {
            // A counter rather than a flag lets scopes nest: open two and dispose one, and the
            // depth is still 1, so IsOnlyThisItem stays true.
            OnlyThisItemDepth.Value++;
            return new Scope();
        }

        /// <summary>True while an <see cref="OnlyThisItem"/> scope is open.</summary>
        public static bool IsOnlyThisItem => OnlyThisItemDepth.Value > 0;

        private sealed class Scope : IDisposable
        {
            /// <summary>
            /// Makes a repeated Dispose of the same scope lower the depth only once, so the count
            /// can never drop below the number of scopes still open.
            /// </summary>
            private bool _done;

            public void Dispose()
            {
                if (_done) return;
                _done = true;
                OnlyThisItemDepth.Value--;
            }
        }

        /// <summary>
        /// The model stores position in scene units; the getter converts to meters and SetPosition
        /// converts back, so callers only ever see meters.
        /// </summary>
        public double PositionX { get => SceneUnits.ToMeters(_item.Transform.Position.X); set => SetPosition(0, value); }
        public double PositionY { get => SceneUnits.ToMeters(_item.Transform.Position.Y); set => SetPosition(1, value); }
        public double PositionZ { get => SceneUnits.ToMeters(_item.Transform.Position.Z); set => SetPosition(2, value); }

        public double RotationX { get => _item.Transform.Rotation.X; set => SetRotation(0, value); }
        public double RotationY { get => _item.Transform.Rotation.Y; set => SetRotation(1, value); }
        public double RotationZ { get => _item.Transform.Rotation.Z; set => SetRotation(2, value); }

        public double ScaleX { get => _item.Transform.ScalePercent.X; set => SetScale(0, value); }
        public double ScaleY { get => _item.Transform.ScalePercent.Y; set => SetScale(1, value); }
        public double ScaleZ { get => _item.Transform.ScalePercent.Z; set => SetScale(2, value); }

        /// <summary>
        /// Example: setting PositionY to 2 on (x, y, z) builds (x, ToUnits(2), z) and runs it as a
        /// command named "Move " plus the item's header.
        /// </summary>
        private void SetPosition(int axis, double meters) =>
            Change(_item.Transform.Position, With(_item.Transform.Position, axis, SceneUnits.ToUnits(meters)),
                v => _item.Transform.Position = v, "Move " + _item.Header);

        private void SetRotation(int axis, double degrees) =>
            Change(_item.Transform.Rotation, With(_item.Transform.Rotation, axis, degrees),
                v => _item.Transform.Rotation = v, "Rotate " + _item.Header);

        private void SetScale(int axis, double percent) =>
            Change(_item.Transform.ScalePercent, With(_item.Transform.ScalePercent, axis, percent),
                v => _item.Transform.ScalePercent = v, "Scale " + _item.Header);

        /// <summary>
        /// The current vector is read as the old value at set time, before the command runs. The
        /// command passes a value to the delegate as object, which is cast back to Vector3d.
        /// Raising Transform afterwards makes bindings reread all nine fields.
        /// </summary>
        private void Change(Vector3d old, Vector3d value, Action<Vector3d> write, string name)
        {
            GlobalCommands.CommandsManager.Execute(new ValueChangeCommand(v =>
            {
                write((Vector3d)v);
                _item.OnPropertyChanged(nameof(SceneItem.Transform));
            }, old, value, name));
        }

        /// <summary>
        /// Axis 0 is X and 1 is Y; any other number, not just 2, replaces Z.
        /// </summary>
        private static Vector3d With(Vector3d v, int axis, double value) => axis switch
        {
            0 => new Vector3d(value, v.Y, v.Z),
            1 => new Vector3d(v.X, value, v.Z),
            _ => new Vector3d(v.X, v.Y, value)
        };
    }
}
