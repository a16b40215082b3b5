using Prism.Mvvm;
using TorveRia.Common.Interfaces;

namespace TorveRia.Services.Project;

/// <summary>Whether the output applies gamma correction; stored on the project's root element.</summary>
public sealed class GammaCorrectionSettings : BindableBase, IGammaCorrectionSettings
{
    private bool _enabled;

    public bool Enabled
    {
        get => _enabled;
        set => SetProperty(ref _enabled, value);
    }
}
