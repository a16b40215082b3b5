using TorveRia.Common.Enums;
using TorveRia.Common.Interfaces;
using TorveRia.Web.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Prism.Ioc;

namespace TorveRia.Controllers;

/// <summary>
/// API für die Kompositionsliste und das Abspielen aus der Web-Oberfläche.
/// Steuert dieselben <see cref="IMediaPlayer"/>-Befehle wie die GUI.
/// </summary>
[ApiController]
[Authorize]
[Route("api/[controller]")]
public class CompositionsController : ControllerBase
{
	private readonly IMediaPlayer _player;
	private readonly ProjectSaveState _saveState;

	public CompositionsController(IMediaPlayer mediaPlayer, ProjectSaveState saveState)
	{
		_player = mediaPlayer;
		_saveState = saveState;
	}

	/// <summary>
	/// Resolved on every access rather than injected, so each request sees whichever project is
	/// current; null when no project is loaded.
	/// </summary>
	private IProjectMediaLibrary? Library
		=> ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject?.ProjectMediaLibrary;

	/// <summary>Alle Kompositionen im aktuellen Projekt.</summary>
	[HttpGet]
	public IActionResult Get()
	{
		var library = Library;
		if (library == null)
		{
			// With no project loaded the list is empty (200) rather than an error, so the web list
			// simply shows nothing.
			return Ok(Array.Empty<object>());
		}

		var list = library.MediaItemCompositions
			.Where(m => m != null)
			.Select(m => new { id = m.ID, header = m.Header })
			.ToList();

		return Ok(list);
	}

	/// <summary>Startet eine Komposition mit Crossfade wie im GUI-Dashboard.</summary>
	[HttpPost("play/{id}")]
	public IActionResult Play(int id)
	{
		var library = Library;
		if (library == null)
		{
			// No loaded project and an unknown id both answer 404.
			return NotFound();
		}
		var comp = library.FindMediaItem(id);
		if (comp == null)
		{
			return NotFound();
		}

		// Playback goes through the default fade item, so a web start crossfades like the
		// dashboard.
		var fade = _player.DefaultFadeMediaItem(comp);
		_player.PlayMedia(fade, PlaySource.MediaLibraryComposition, DateTime.Now);

		return NoContent();
	}

	/// <summary>Stoppt die Wiedergabe mit dem Standard-Stop-Crossfade (wie der Stopp-Knopf im GUI).</summary>
	[HttpPost("stop")]
	public IActionResult Stop()
	{
		_player.StopPlay(PlaySource.MediaLibraryComposition, null);
		return NoContent();
	}

	public record RenameDto(string Name);

	/// <summary>Benennt eine Komposition (Scene) um.
	/// Delegiert an den <see cref="ICompositionNamingService"/>.</summary>
	[HttpPost("rename/{id:int}")]
	public async Task<IActionResult> Rename(int id, RenameDto dto)
	{
		// Empty or whitespace-only names are rejected before any container lookup.
		if (string.IsNullOrWhiteSpace(dto.Name))
		{
			return BadRequest();
		}
		// Without a registered naming service the host cannot rename, so it answers 501 rather
		// than 404.
		if (!ContainerLocator.Container.IsRegistered<ICompositionNamingService>())
		{
			return StatusCode(501); // Headless-Host ohne Naming-Dienst
		}
		var naming = ContainerLocator.Container.Resolve<ICompositionNamingService>();
		// Projektänderung löst ViewModel-Reaktionen aus → im UI-Thread ausführen,
		// die Antwort kommt vom Hintergrund-Thread.
		var newName = await UiThread.RunAsync(() => naming.RenameComposition(id, dto.Name));
		// A null result from the naming service is reported as 404.
		if (newName == null)
		{
			return NotFound();
		}
		// The project is flagged as changed only after a successful rename.
		_saveState.MarkChanged(
			ContainerLocator.Container.Resolve<ICurrentLsProjectService>().CurrentProject?.Filename);
		return Ok(new { name = newName });
	}

	/// <summary>Was gerade läuft — für das aktuelle Vorschaubild und den
	/// dazugehörigen Namen/Fortschritt im Dashboard.</summary>
	[HttpGet("current")]
	public IActionResult Current()
	{
		// During blackout nothing counts as playing, even if a media item is still loaded.
		var item = _player.IsBlackout ? null : _player.GetFirstMediaItem();
		if (item == null)
		{
			// Same shape as a playing item, with zeros and an empty name, so the dashboard needs
			// no null handling.
			return Ok(new { id = 0, header = "", duration = 0.0, elapsed = 0.0 });
		}

		// Duration and elapsed fall back to 0 when the item has no time manager.
		var tm = item.TimeManagerContainer;
		return Ok(new
		{
			id = item.ID,
			header = item.Header,
			duration = tm?.Duration.TotalSeconds ?? 0,
			elapsed = tm?.Elapsed.TotalSeconds ?? 0
		});
	}
}
