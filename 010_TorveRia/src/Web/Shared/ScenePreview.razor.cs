using TorveRia.Common.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;

namespace TorveRia.Web.Shared;

/// <summary>
/// Aperçu de la scène live : carte ou vue 3D, affiché inline ou dans une modale, piloté par le module JS sceneView.
/// </summary>
[Authorize]
public partial class ScenePreview : IAsyncDisposable
{
    [Inject] private IWebSceneViewService SceneView { get; set; } = default!;
    [Inject] private ILogger<ScenePreview> Logger { get; set; } = default!;
    [Inject] private IStringLocalizer<ScenePreview> L { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;

    /// <summary>
    /// Carte (false) ou vue 3D (true). Paramètre lié via <see cref="Mode3DChanged"/>.
    /// </summary>
    [Parameter] public bool Mode3D { get; set; }

    [Parameter] public EventCallback<bool> Mode3DChanged { get; set; }

    /// <summary>
    /// Contenu ajouté dans l'aperçu inline.
    /// </summary>
    [Parameter] public RenderFragment? ChildContent { get; set; }

    private bool _modal;
    private bool _hints;
    private bool _collapsed;

    // Qualité courante (low/medium/high) — appliquée à l'affichage côté canvas.
    private string _quality = "medium";

    // Forcé à true juste après le dépliage : le prochain cycle re-démarre l'aperçu inline sur le canvas DOM fraîchement recréé.
    private bool _collapseSync;

    // Forcé à true après un changement de mode/ouverture/fermeture de modale : le prochain rendu re-attache le canvas au flux.
    private bool _modalSync;
    private bool _started;
    private string ModalTitle => Mode3D ? L["Preview3D"] : L["PreviewMapping"];
    private string FoldTitle => _collapsed ? L["SceneViewShow"] : L["SceneViewHide"];

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Première passe : relit le mode, le repli et la qualité mémorisés côté navigateur,
        // puis démarre l'aperçu s'il est déplié.
        if (firstRender)
        {
            try
            {
                // Runs only on the first render, because JS interop is not available during
                // prerendering. The three saved values are read before anything starts, so the
                // first start already uses the stored mode.
                var savedMode = await JS.InvokeAsync<string>("sceneView.savedMode");
                bool saved = savedMode == "3d";
                bool collapsed = await JS.InvokeAsync<bool>("sceneView.savedCollapsed");
                _quality = await JS.InvokeAsync<string>("sceneView.savedQuality");
                // The parent is notified, and the component re-rendered, only when the stored mode
                // or fold state differs from the current one. An unchanged preference costs no
                // extra render cycle.
                if (saved != Mode3D || collapsed != _collapsed)
                {
                    Mode3D = saved;
                    _collapsed = collapsed;
                    await Mode3DChanged.InvokeAsync(saved);
                    StateHasChanged();
                }
                // When the panel is stored as folded, 'sv-canvas' is not in the DOM, so nothing is
                // started and _started stays false. Unfolding later starts the preview through
                // _collapseSync.
                if (!_collapsed)
                {
                    await JS.InvokeVoidAsync("sceneView.start", "sv-canvas", null, "sv-status", "sv-stats", Mode3D ? "3d" : "map");
                    _started = true;
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "sceneView.start failed");
            }
        }

        // Dépliage de l'aperçu inline : démarre une fois que 'sv-canvas' (qui vient d'être re-rendu dans le DOM) existe.
        if (_collapseSync && !_collapsed)
        {
            // Cleared before the call, so a failed start is not retried on every later render. The
            // panel stays stopped until it is folded and unfolded again.
            _collapseSync = false;
            try
            {
                await JS.InvokeVoidAsync("sceneView.start", "sv-canvas", null, "sv-status", "sv-stats", Mode3D ? "3d" : "map");
                _started = true;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "sceneView.start failed");
            }
        }

        // Changement de mode/ouverture/fermeture de la modale : re-attache la source déjà démarrée au canvas actuellement rendu (inline ou modale).
        if (_modalSync && _started)
        {
            // Skipped while nothing is started, for example when the first start threw. The flag
            // then stays set and is applied after a later start.
            _modalSync = false;

            try
            {
                if (_modal)
                {
                    // The 3D presets container exists only in 3D mode, so null is passed in map
                    // mode. Each re-attach re-reads the mode for this reason.
                    await JS.InvokeVoidAsync("sceneView.attach",
                        "sv-canvas-big", Mode3D ? "sv-presets-big" : null, "sv-status-big", "sv-stats-big");
                }
                else
                {
                    await JS.InvokeVoidAsync("sceneView.attach", "sv-canvas", null, "sv-status", "sv-stats");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "sceneView.attach failed");
            }
        }
    }

    private async Task SetModeAsync(bool on)
    {
        // The fold state is captured before the mode changes, so a click on either mode button
        // unfolds the panel, even when the mode is already selected.
        bool wasCollapsed = _collapsed;
        if (Mode3D != on)
        {
            Mode3D = on;

            // Aide repliée en quittant la 3D : elle n'est jamais montrée hors 3D.
            if (!on)
            {
                _hints = false;
            }

            await Mode3DChanged.InvokeAsync(on);

            // Re-source l'aperçu sur le nouveau mode.
            if (_started)
            {
                try
                {
                    await JS.InvokeVoidAsync("sceneView.setSource", on ? "3d" : "map");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "sceneView.setSource failed");
                }

                // Le canvas modal est re-attaché : ses préréglages 3D dépendent du mode.
                if (_modal)
                {
                    // Only needed while the modal is open. The inline canvas has no presets, so it
                    // needs no re-attach on a mode change.
                    _modalSync = true;
                }
            }
        }

        // Changer de mode déplie — sinon le basculement resterait muet sur le bouton replié.
        if (wasCollapsed)
        {
            await SetCollapsedAsync(false);
        }

        // Toujours : l'aide apparue/disparue doit être rendue même sans changement de mode.
        StateHasChanged();
    }

    private Task ToggleCollapsedAsync() => SetCollapsedAsync(!_collapsed);

    /// <summary>
    /// Plie/déplie l'aperçu — mémorisé côté navigateur. Plié, l'aperçu est arrêté.
    /// </summary>
    private async Task SetCollapsedAsync(bool on)
    {
        // A repeated request is ignored, so the preference is not re-saved and stop is not sent
        // twice.
        if (_collapsed == on)
        {
            return;
        }

        _collapsed = on;
        try
        {
            await JS.InvokeVoidAsync("sceneView.rememberCollapsed", on);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "sceneView.rememberCollapsed failed");
        }

        if (on)
        {
            // Repliée, l'aperçu se ferme tout entier (modale comprise).
            _modal = false;
            _hints = false;
            _modalSync = false;
            if (_started)
            {
                // Cleared before stop is awaited, so DisposeAsync running meanwhile will not send
                // a second stop.
                _started = false;
                try
                {
                    await JS.InvokeVoidAsync("sceneView.stop");
                }
                catch (Exception ex)
                {
                    Logger.LogError(ex, "sceneView.stop failed");
                }
            }
        }
        else
        {
            // Re-démarre après le prochain rendu, une fois le canvas de nouveau dans le DOM.
            _collapseSync = true;
        }
    }

    private void OpenModal()
    {
        if (_modal)
        {
            return;
        }

        _modal = true;
        // The re-attach runs after render, once 'sv-canvas-big' exists. Until then the source
        // stays bound to the inline canvas.
        _modalSync = true;
    }

    private void CloseModal()
    {
        if (!_modal)
        {
            return;
        }

        _modal = false;
        _hints = false; // l'aide n'est montrée que dans la modale
        // On closing, the source is moved back to the inline canvas, which stays rendered unless
        // the panel is folded.
        _modalSync = true;
    }

    private void ToggleHints() => _hints = !_hints;

    /// <summary>
    /// Qualité du canvas : low / medium / high (modale seulement).
    /// </summary>
    private async Task SetQualityAsync(string quality)
    {
        if (_quality == quality)
        {
            return;
        }

        // Set before the JS call, so the highlighted button follows the choice even if setQuality
        // fails.
        _quality = quality;

        try
        {
            await JS.InvokeVoidAsync("sceneView.setQuality", quality);
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "sceneView.setQuality failed");
        }
    }

    private void OnModalKey(KeyboardEventArgs e)
    {
        if (e.Code == "Escape")
        {
            CloseModal();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (!_started)
        {
            return;
        }

        // Cleared first so a second dispose returns early without calling stop again.
        _started = false;

        try
        {
            await JS.InvokeVoidAsync("sceneView.stop");
        }
        catch
        {
            // Circuit déjà coupé : le module JS n'est plus joignable.
        }
    }
}
