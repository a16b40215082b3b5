using System;
using TorveRia.Common.PropertyValues;

namespace TorveRia.Common
{
    /// <summary>
    /// Команда: сброс свойства к значению по умолчанию:
    /// <list type="bullet">
    /// <item>слот: значение по умолчанию — <see cref="IPropertyValueBase.GetDefault"/>;
    /// прежнее значение сохраняется в первом Execute</item>
    /// <item>сплайн: ключ по умолчанию <see cref="IPropertyValueBase.CreateDefaultKeyFrame"/>
    /// добавляется в animatable (заменяемый ключ удаляется в том же шаге истории)</item>
    /// </list>
    /// </summary>
    public sealed class ResetPropertyValueCommand : GlobalUndoRelayCommand
    {
        private readonly IPropertyValueBase _property;
        private readonly IKeyFrameBase _newKeyFrame;
        private readonly IKeyFrameBase _replacedKeyFrame;
        private readonly object _defaultValue;
        private object _oldValue;
        private bool _captured;

        public override string CommandName { get; set; } = "reset property value";

        private ResetPropertyValueCommand(IPropertyValueBase property, IKeyFrameBase newKeyFrame,
            IKeyFrameBase replacedKeyFrame, object defaultValue)
        {
            _property = property ?? throw new ArgumentNullException(nameof(property));
            _newKeyFrame = newKeyFrame;
            _replacedKeyFrame = replacedKeyFrame;
            _defaultValue = defaultValue;
        }

        /// <summary> Сброс слот-значения (Get/Set). </summary>
        public static ResetPropertyValueCommand ToDefaultValue(IPropertyValueBase property) =>
            new ResetPropertyValueCommand(property, null, null, property?.GetDefault());

        /// <summary>
        /// Сброс сплайна: ключ по умолчанию в заданном времени. Null — если ключ
        /// по умолчанию не создан.
        /// </summary>
        public static ResetPropertyValueCommand ToDefaultKeyFrame(IPropertyValueBase property,
            TimeSpan keyTime, IKeyFrameBase replacedKeyFrame)
        {
            // Without a default key frame there is nothing to add, so the factory returns null
            // instead of a command that does nothing.
            var ks = property?.CreateDefaultKeyFrame(keyTime);
            return ks != null ? new ResetPropertyValueCommand(property, ks, replacedKeyFrame, null) : null;
        }

        public override bool CanExecute(object parameter) => true;

        /// <summary>
        /// Есть ли эффект: ключ по умолчанию — всегда; сброс слота — если прежнее
        /// значение отличается от значения по умолчанию.
        /// </summary>
        public override bool HasEffect =>
            _newKeyFrame != null || (_defaultValue != null && !Equals(_oldValue, _defaultValue));

        protected override void ExecuteOverride(object parameter)
        {
            if (_newKeyFrame != null)
            {
                var animatable = _property.SplineBase;
                if (animatable == null) return;
                // The replaced key is removed before the new key is added, so two keys never share
                // the same time.
                if (_replacedKeyFrame != null) animatable.DeleteKeyFrame(_replacedKeyFrame);
                animatable.AddKeyFrame(_newKeyFrame);
                _property.OnPropertyChanged(string.Empty);
            }
            else
            {
                // A property without a default value is left untouched.
                if (_defaultValue == null) return;
                // The old value is captured only once, so redo after undo does not overwrite it
                // with the default.
                if (!_captured) { _oldValue = _property.Get(); _captured = true; }
                _property.Set(_defaultValue);
            }
        }

        protected override void UnExecuteOverride(object parameter)
        {
            if (_newKeyFrame != null)
            {
                var animatable = _property.SplineBase;
                if (animatable == null) return;
                animatable.DeleteKeyFrame(_newKeyFrame);
                // Undo reverses the order of Execute: the new key is removed first, then the
                // replaced key comes back.
                if (_replacedKeyFrame != null) animatable.AddKeyFrame(_replacedKeyFrame);
                _property.OnPropertyChanged(string.Empty);
            }
            else if (_captured)
            {
                _property.Set(_oldValue);
            }
        }
    }
}
