/*
 * Exposes the offline fixture library to tool calls: reading fixture types and manufacturers,
 * creating manufacturers, creating or editing fixture types, deleting user fixtures, and importing
 * GDTF files. Each public action runs its body through the dispatcher. Each edit first refuses to
 * run while the Fixture Library window is open. It then clones the live library, changes only the
 * clone, and hands the clone to Commit. Commit saves it, copies the clone's folder trees back onto
 * the live library and publishes FixtureLibraryChangedEvent. Fixtures are addressed by their guid
 * string (fixture_ref), and only the user library is edited directly; fixtures in the public or
 * led libraries are copied first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using TorveRia.Mcp.Rules;
using NorraNia;
using NorraNia.Fixtures;
using NorraNia.Fixtures.Gdtf;
using TorveRiaWPFControls.Windows;
using NorraNia.Infrastructure;
using NorraNia.Infrastructure.Events;
using TorveRiaWPFControls.Services;
using Prism.Events;
using ManufacturerModel = NorraNia.Fixtures.Manufacturer;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// The offline fixture library (user library), as the Fixture Library window edits it — the same
    /// code paths, so the window's UI, caches, events and repositories all stay in sync.
    /// Edit pattern: clone the live library → mutate the clone → SaveLibrary + republish
    /// FixtureLibraryChangedEvent.
    /// </summary>
    public sealed class FixtureLibraryActions : IFixtureLibraryActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;
        /// <summary>
        /// The live library; every read goes through it. Edits touch it only through Commit, plus
        /// the removal of the raw GDTF import entry.
        /// </summary>
        private readonly IOfflineLibrary _library;
        private readonly IFixtureLibraryService _libraryService;
        private readonly IGdtfImportService _gdtfImport;
        private readonly IGdtfFixtureMapper _gdtfMapper;
        private readonly IEventAggregator _events;

        public FixtureLibraryActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc,
            IOfflineLibrary library, IFixtureLibraryService libraryService, IGdtfImportService gdtfImport,
            IGdtfFixtureMapper gdtfMapper, IEventAggregator events)
        {
            _dispatcher = dispatcher;
            _projectSvc = projectSvc;
            _library = library;
            _libraryService = libraryService;
            _gdtfImport = gdtfImport;
            _gdtfMapper = gdtfMapper;
            _events = events;
        }

        /// <summary>
        /// Hard cast: the actions assume the injected library is the concrete OfflineLibrary, and
        /// any other implementation throws InvalidCastException on first use.
        /// </summary>
        private OfflineLibrary Live => (OfflineLibrary)_library;

        /// <summary>
        /// Looks the fixture up in the live library and adds how many patch elements of the open
        /// project use it.
        /// </summary>
        public object Get(string fixtureRef) => _dispatcher.Invoke(() =>
        {
            var fixture = RequireFixture(fixtureRef, out var libraryName);
            return Describe(fixture, libraryName, UsageCount(fixture.guid));
        });

        public object ListManufacturers() => _dispatcher.Invoke(() =>
        {
            var list = new List<object>();
            // Walks the user, public and led libraries in that order, so a manufacturer appears
            // once per library that lists it.
            foreach ((FixtureLibrary lib, var name) in Libraries(Live))
                foreach (ManufacturerModel m in lib.manufacturers.OfType<ManufacturerModel>())
                {
                    var id = m.id;
                    // fixture_count sums matches over all libraries, not just the one listing the
                    // manufacturer. For example, id 4 with 2 user and 3 public fixtures reports 5
                    // on every row for id 4.
                    list.Add(new
                    {
                        manufacturer_id = id,
                        title = m.title ?? string.Empty,
                        library = name,
                        fixture_count = Live.AllLibraries.Sum(l =>
                            l.fixtures.Count(f => f.manufacturer == id))
                    });
                }
            return new { manufacturers = list, count = list.Count };
        });

        public object CreateManufacturer(string name) => _dispatcher.Invoke(() =>
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new McpToolException("name is required");
            // The window check comes after argument validation but before anything is cloned or
            // saved.
            EnsureWindowClosed();

            // The name lookup is trimmed and case-insensitive across all three libraries, so "acme
            // " is refused if "ACME" exists in the public library.
            var existing = FindManufacturer(Live, name);
            if (existing != null)
                throw new McpToolException($"Manufacturer '{existing.title}' already exists (manufacturer_id {existing.id}).");

            // Mutations go to this clone. The live library only changes when Commit saves it.
            var clone = (OfflineLibrary)_libraryService.CloneLibrary(_library);
            var m = AddManufacturer(clone, name.Trim());
            Commit(clone);
            return new { manufacturer_id = m.id, title = m.title, library = "user" };
        });

        public object Upsert(FixtureSpec spec, string fixtureRef) => _dispatcher.Invoke(() =>
        {
            // An empty or whitespace fixtureRef means create. Anything else must parse as a guid
            // and resolve in some library.
            var creating = string.IsNullOrWhiteSpace(fixtureRef);
            var problems = FixtureSpecRules.Validate(spec, creating);
            if (problems.Count > 0)
                throw new McpToolException(string.Join("; ", problems));
            EnsureWindowClosed();

            var warnings = new List<string>();
            var notes = new List<string>();
            var clone = (OfflineLibrary)_libraryService.CloneLibrary(_library);

            // --- target fixture: new, or an existing user fixture updated in place ---
            Fixture target;
            var readOnlyCopy = false;
            if (creating)
            {
                // A new fixture gets a fresh guid. Its pixel grid defaults to 1x1 when spec.Pixels
                // is missing.
                target = new Fixture
                {
                    guid = Guid.NewGuid(),
                    datetime = DateTime.Now,
                    x = spec.Pixels?.X ?? 1,
                    y = spec.Pixels?.Y ?? 1,
                    title = spec.Name!.Trim()
                };
            }
            else
            {
                // The lookup runs against the clone so the returned object is the clone's
                // instance, and edits to it land in what Commit saves.
                var existing = RequireFixture(fixtureRef!, out var sourceLibrary, clone);
                if (sourceLibrary == "user")
                {
                    target = existing; // editing in place through the clone
                }
                else
                {
                    // Fixtures in the public or led library are never changed. A copy with a new
                    // guid is edited instead, and it carries no GDTF fixture-type id from its
                    // source.
                    target = (Fixture)existing.Clone();
                    target.guid = Guid.NewGuid();
                    target.datetime = DateTime.Now;
                    target.AdditionalData.Remove("gdtfFixtureTypeId");
                    readOnlyCopy = true;
                    notes.Add($"'{existing.Header}' lives in the {sourceLibrary} library and is read-only; " +
                              $"a copy was created in the user library with a new fixture_ref. Project fixtures still use the original.");
                }

                // On update, name and pixels change only when supplied. The manufacturer, modes,
                // beam and pan/tilt below follow the same rule.
                if (!string.IsNullOrWhiteSpace(spec.Name)) target.title = spec.Name!.Trim();
                if (spec.Pixels != null)
                {
                    target.x = spec.Pixels.X;
                    target.y = spec.Pixels.Y;
                }
            }

            // --- manufacturer ---
            if (!string.IsNullOrWhiteSpace(spec.Manufacturer))
            {
                // An existing manufacturer from any library is reused by name; otherwise one is
                // created in the clone's user library together with its folder.
                var m = FindManufacturer(clone, spec.Manufacturer!) ?? AddManufacturer(clone, spec.Manufacturer!.Trim());
                var previousManufacturer = target.manufacturer;
                target.manufacturer = m.id;
                // A user fixture edited in place moves its tree link to the new manufacturer's folder.
                if (!creating && !readOnlyCopy && previousManufacturer != m.id)
                {
                    RemoveLinks(clone.UserFolders.Root, target.guid);
                    AddLink(clone, target);
                }
            }

            // --- modes ---
            if (spec.Modes != null && spec.Modes.Count > 0)
            {
                // Supplied modes replace all existing modes. They are built against the current
                // grid, which already holds any new pixel size, and m + 1 gives each mode a
                // 1-based position.
                var modes = new List<FixtureMode>();
                for (int m = 0; m < spec.Modes.Count; m++)
                    modes.Add(FixtureSpecRules.BuildMode(spec.Modes[m], target.x, target.y, warnings, m + 1));
                target.Modes = modes;
            }
            else if (spec.Pixels != null && target.Modes.Count > 0)
            {
                // Only when the grid changed without new modes are existing channels checked. For
                // example, shrinking to 4x1 flags a channel at x 5 or y 2.
                var outside = target.Modes.SelectMany(m => m.Channels).Count(c => c.x > target.x || c.y > target.y);
                if (outside > 0)
                    warnings.Add($"{outside} channel(s) now address pixels outside {target.x}x{target.y}; pass spec.modes to re-map them");
            }

            // --- beam / pan-tilt ---
            if (spec.Beam != null)
                FixtureSpecRules.ApplyBeam(target.BeamSettings ??= new BeamSettings(), spec.Beam, warnings);
            // Beam settings and the parameter list are created on demand, so fixtures that lack
            // them can still take these edits.
            if (spec.PanTilt != null)
                FixtureSpecRules.ApplyPanTilt(target.parameters ??= new List<FixtureParameter>(), spec.PanTilt);

            // --- name uniqueness (across every fixture type) ---
            var taken = clone.AllLibraries.SelectMany(l => l.fixtures)
                .Where(f => f.guid != target.guid)
                .Select(f => f.Header ?? string.Empty);
            var unique = GdtfFixtureIdentity.NextFreeName(target.title, taken);
            // The ordinal comparison means any change NextFreeName makes, even only in case, is
            // reported in notes.
            if (!string.Equals(unique, target.title, StringComparison.Ordinal))
            {
                notes.Add($"name '{target.title}' was taken; the fixture is named '{unique}'");
                target.title = unique;
            }

            // --- add a new/copied fixture to the user library + its link in the tree ---
            if (creating || readOnlyCopy)
            {
                // Only new fixtures and read-only copies are added; an in-place edit already sits
                // in the clone's user library.
                clone.UserFixtureLibrary.Add(target);
                AddLink(clone, target);
            }

            Commit(clone);
            // The icon cache is cleared after Commit so a later lookup rebuilds the icon from the
            // saved fixture.
            FixtureIconCache.Invalidate(target.guid);

            // Reads the fixture back from the live library after Commit, falling back to the
            // edited object if the lookup returns null.
            var stored = (Fixture)_library.Get(target.guid) ?? target;
            var usage = UsageCount(stored.guid);
            return new
            {
                created = creating || readOnlyCopy,
                fixture = (object)Describe(stored, "user", usage),
                warnings,
                notes,
                propagation = usage > 0
                    ? $"{usage} patch element(s) use this type; they were updated in the open project."
                    : "Library edits are saved immediately and are not part of Ctrl+Z."
            };
        });

        /// <summary>
        /// Deletion is refused for other libraries and for any fixture type still used by a patch
        /// element of the open project. Both checks run before the window check and before any
        /// cloning.
        /// </summary>
        public object Delete(string fixtureRef) => _dispatcher.Invoke(() =>
        {
            var fixture = RequireFixture(fixtureRef, out var libraryName);
            if (libraryName != "user")
                throw new McpToolException($"'{fixture.Header}' is in the {libraryName} library; only user-library fixtures can be deleted.");

            var usage = UsageCount(fixture.guid);
            if (usage > 0)
                throw new McpToolException($"'{fixture.Header}' is used by {usage} patch element(s) in the open project; change their type (mapping_set_fixture_type) or delete them first.");
            EnsureWindowClosed();

            var clone = (OfflineLibrary)_libraryService.CloneLibrary(_library);
            // Removes every user fixture with this guid, then every tree link to it at any depth.
            clone.UserFixtureLibrary.fixtures.RemoveAll(f => f.guid == fixture.guid);
            RemoveLinks(clone.UserFolders.Root, fixture.guid);
            Commit(clone);
            FixtureIconCache.Invalidate(fixture.guid);

            return new { deleted = true, fixture_ref = fixture.guid.ToString(), title = fixture.Header };
        });

        public object ImportGdtf(string path, string onDuplicate) => _dispatcher.Invoke<object>(() =>
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new McpToolException("path is required");
            if (!File.Exists(path))
                throw new FileNotFoundException("GDTF file not found", path);
            // A null on_duplicate means replace. The value is trimmed and lower-cased, so "
            // Keep_Both" is accepted.
            var mode = (onDuplicate ?? "replace").Trim().ToLowerInvariant();
            if (mode != "replace" && mode != "keep_both" && mode != "skip")
                throw new McpToolException("on_duplicate must be 'replace', 'keep_both' or 'skip'");
            EnsureWindowClosed();

            // The fixture-type id is read from the file and matched against all three live
            // libraries before importing, so skip can return early with the existing fixture's
            // description.
            var fixtureTypeId = GdtfFixtureIdentity.ReadFromFile(path);
            var duplicate = GdtfFixtureIdentity.FindSame(fixtureTypeId,
                Live.AllLibraries.SelectMany(l => l.fixtures).OfType<Fixture>());

            if (duplicate != null && mode == "skip")
                return new
                {
                    imported = false,
                    skipped = true,
                    fixture = Describe(duplicate, LibraryOf(Live, duplicate.guid), UsageCount(duplicate.guid)),
                    message = "A fixture with the same GDTF FixtureTypeID is already in the library."
                };

            // A null import result becomes a tool error that points at the log.
            var raw = _gdtfImport.Import(path) ?? throw new McpToolException("GDTF import failed: the file could not be read (see log.txt).");
            if (!(raw is GdtfFixture gdtfRaw))
            {
                // A result that is not a GdtfFixture is taken back out of the live user library
                // before failing; Remove does nothing if it is not there.
                _library.UserFixtureLibrary.fixtures.Remove(raw);
                throw new McpToolException("GDTF import failed: the file did not produce a GDTF fixture.");
            }
            // Maps the raw import and stamps it with the file's type id. The raw entry leaves the
            // live user library before the clone is taken, so only the mapped fixture is saved.
            var fixture = _gdtfMapper.ToFixture(gdtfRaw, path);
            GdtfFixtureIdentity.Stamp(fixture, fixtureTypeId);
            _library.UserFixtureLibrary.fixtures.Remove(raw);

            var clone = (OfflineLibrary)_libraryService.CloneLibrary(_library);
            var replaced = false;
            if (duplicate != null && mode == "replace")
            {
                // Replace keeps the duplicate's guid, so fixture_ref and project references stay
                // the same. The |= makes replaced true if any library swapped an entry.
                fixture.guid = duplicate.guid; // in place: same fixture_ref, project fixtures stay linked
                foreach (var lib in clone.AllLibraries)
                    replaced |= GdtfFixtureIdentity.ReplaceSameGuid(lib.fixtures, fixture);
                // If no library held that guid, the import is added as a new user fixture, and the
                // result reports replaced false.
                if (!replaced) // nowhere to match by guid — fall back to a plain add
                {
                    clone.UserFixtureLibrary.Add(fixture);
                    AddLink(clone, fixture);
                }
            }
            else
            {
                // In keep_both mode the name is made unique across all libraries. With no
                // duplicate the header is kept as it is, even in replace or skip mode.
                if (duplicate != null) // keep_both
                    fixture.Header = GdtfFixtureIdentity.NextFreeName(fixture.Header,
                        clone.AllLibraries.SelectMany(l => l.fixtures).Select(f => f.Header ?? string.Empty));
                clone.UserFixtureLibrary.Add(fixture);
                AddLink(clone, fixture);
            }

            Commit(clone);
            FixtureIconCache.Invalidate(fixture.guid);

            var stored = (Fixture)_library.Get(fixture.guid) ?? fixture;
            return new
            {
                imported = true,
                replaced,
                fixture = Describe(stored, LibraryOf(Live, stored.guid), UsageCount(stored.guid)),
                message = replaced
                    ? "The existing fixture was replaced in place (same fixture_ref); project fixtures stay linked."
                    : "Imported into the user library."
            };
        });

        // ------------------------------------------------------------ helpers

        private static void EnsureWindowClosed()
        {
            // Without a running WPF Application there are no windows to check, so the edit goes
            // ahead.
            var app = System.Windows.Application.Current;
            if (app == null) return;
            // Only a visible FixtureLibraryWindow blocks the edit; a hidden or closed one does
            // not.
            foreach (var w in app.Windows)
                if (w is FixtureLibraryWindow && ((System.Windows.UIElement)w).IsVisible)
                    throw new McpToolException("The Fixture Library window is open; its unsaved copy would " +
                                               "overwrite this change. Close the window and retry.");
        }

        private void Commit(OfflineLibrary clone)
        {
            // The clone is saved first. Then the live trees are replaced with deep copies of the
            // clone's trees, and last the event is published, so subscribers see the saved library
            // with its matching trees.
            _libraryService.SaveLibrary(clone);
            CopyTree(clone.UserFolders, Live.UserFolders);
            CopyTree(clone.PublicFolders, Live.PublicFolders);
            CopyTree(clone.LedFolders, Live.LedFolders);
            _events.GetEvent<FixtureLibraryChangedEvent>().Publish();
        }

        private static void CopyTree(LibraryTree src, LibraryTree dst)
        {
            // The children are copied before the live root is cleared, and the deep copy stops
            // live and clone from sharing any node.
            var children = src.Root.Children.Select(CloneNode).ToList();
            dst.Root.Children.Clear();
            dst.Root.Children.AddRange(children);
        }

        private static LibraryNode CloneNode(LibraryNode n)
        {
            // Copies every listed field and recurses through children, so the whole subtree below
            // each root child is duplicated.
            var copy = new LibraryNode { Id = n.Id, Type = n.Type, Title = n.Title, Image = n.Image,
                ManufacturerId = n.ManufacturerId, FixtureGuid = n.FixtureGuid };
            foreach (var c in n.Children)
                copy.Children.Add(CloneNode(c));
            return copy;
        }

        private static IEnumerable<(FixtureLibrary lib, string name)> Libraries(OfflineLibrary lib)
        {
            // The fixed order user, public, led decides which library wins in LibraryOf and
            // RequireFixture when a guid occurs in more than one.
            yield return (lib.UserFixtureLibrary, "user");
            yield return (lib.PublicFixtureLibrary, "public");
            yield return (lib.LedFixtureLibrary, "led");
        }

        /// <summary>
        /// FirstOrDefault on a tuple yields a tuple with a null name when nothing matches, so an
        /// unknown guid is reported as "user".
        /// </summary>
        private static string LibraryOf(OfflineLibrary lib, Guid guid) =>
            Libraries(lib).FirstOrDefault(l => l.lib.fixtures.Any(f => f.guid == guid)).name ?? "user";

        private Fixture RequireFixture(string fixtureRef, out string libraryName, OfflineLibrary? lib = null)
        {
            // When no library is passed the live one is searched; Upsert passes its clone instead.
            lib ??= Live;
            // A non-guid reference is rejected before any library is searched.
            if (!Guid.TryParse(fixtureRef, out var guid))
                throw new McpToolException("fixture_ref '" + fixtureRef + "' is not a GUID. Use values from mapping_get_fixture_library.");

            foreach (var (l, name) in Libraries(lib))
            {
                // The first library holding the guid decides the result. An entry there that is
                // not a Fixture stops the search with an error rather than falling through to
                // later libraries.
                var raw = l.fixtures.FirstOrDefault(f => f.guid == guid);
                if (raw is Fixture f)
                {
                    libraryName = name;
                    return f;
                }
                if (raw != null)
                    throw new McpToolException("'" + raw.Header + "' is a raw GDTF entry and cannot be edited here.");
            }
            // An unknown guid raises KeyNotFoundException rather than McpToolException.
            throw new KeyNotFoundException("Fixture '" + fixtureRef + "' not found in the library. Use mapping_get_fixture_library to discover types.");
        }

        private static ManufacturerModel? FindManufacturer(OfflineLibrary lib, string name)
        {
            // Names are trimmed on both sides and compared ignoring case, and the first match
            // across user, public and led is returned.
            var key = name.Trim();
            return lib.AllLibraries.SelectMany(l => l.manufacturers)
                .OfType<ManufacturerModel>()
                .FirstOrDefault(m => string.Equals(m.title?.Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        private static ManufacturerModel AddManufacturer(OfflineLibrary clone, string name)
        {
            // Ids are taken over all libraries. For example, with ids 3 and 7 the new one is 8,
            // and with no manufacturers at all it is 1.
            var nextId = clone.AllLibraries.SelectMany(l => l.manufacturers).Select(m => m.id).DefaultIfEmpty(0).Max() + 1;
            var m = new ManufacturerModel { id = nextId, title = name, image = string.Empty };
            clone.UserFixtureLibrary.manufacturers.Add(m);
            // Creating the folder right away means the manufacturer shows in the tree even before
            // any fixture is linked under it.
            ManufacturerNode(clone, m.id); // a folder immediately
            return m;
        }

        /// <summary>The Fixture Library's fixture-linking tree (LibraryTree): User / &lt;manufacturer folder&gt; / fixture link.</summary>
        private static LibraryNode ManufacturerNode(OfflineLibrary clone, int manufacturerId)
        {
            // Only direct children of the user root are searched for a manufacturer folder; a
            // missing one is appended there.
            var node = clone.UserFolders.Root.Children
                .FirstOrDefault(n => n.Type == LibraryNodeType.Manufacturer && n.ManufacturerId == manufacturerId);
            if (node != null) return node;
            node = new LibraryNode { Type = LibraryNodeType.Manufacturer, ManufacturerId = manufacturerId };
            clone.UserFolders.Root.Children.Add(node);
            return node;
        }

        private static void AddLink(OfflineLibrary clone, Fixture fixture)
        {
            // A fixture without a manufacturer is linked directly under the user root.
            var parent = fixture.manufacturer.HasValue
                ? ManufacturerNode(clone, fixture.manufacturer.Value)
                : clone.UserFolders.Root;
            // An existing link for the same guid under that parent is not duplicated, so AddLink
            // can be called more than once for the same fixture.
            if (!parent.Children.Any(n => n.Type == LibraryNodeType.Fixture && n.FixtureGuid == fixture.guid))
                parent.Children.Add(new LibraryNode { Type = LibraryNodeType.Fixture, FixtureGuid = fixture.guid });
        }

        private static void RemoveLinks(LibraryNode node, Guid guid)
        {
            // Walking backwards keeps indexes valid after RemoveAt. A removed fixture node's own
            // children are not searched.
            for (int i = node.Children.Count - 1; i >= 0; i--)
            {
                var c = node.Children[i];
                if (c.Type == LibraryNodeType.Fixture && c.FixtureGuid == guid) { node.Children.RemoveAt(i); continue; }
                RemoveLinks(c, guid);
            }
        }

        /// <summary>Patch elements whose fixture is of this type.</summary>
        private int UsageCount(Guid fixtureGuid)
        {
            // With no open project the count is 0, which lets Delete go ahead and makes Upsert
            // report the library-only message.
            var project = _projectSvc.CurrentProject;
            return project == null ? 0 : PatchLookup.RootElements(project).Count(e => e.Fixture?.guid == fixtureGuid);
        }

        private object Describe(Fixture f, string libraryName, int usage)
        {
            // The manufacturer is looked up in the live library, so a manufacturer added by a
            // commit must already be saved there to show.
            var manufacturer = f.manufacturer.HasValue ? _library.GetManufacturer(f.manufacturer.Value) : null;
            return new
            {
                fixture_ref = f.guid.ToString(),
                title = f.Header,
                library = libraryName,
                manufacturer = manufacturer == null ? null : new { id = manufacturer.id, title = manufacturer.title },
                pixels = new { x = f.x, y = f.y },
                modes = (f.Modes ?? new List<FixtureMode>()).Select(m => new
                {
                    id = m.Id,
                    name = m.Title,
                    footprint = m.Footprint,
                    channels = (m.Channels ?? Array.Empty<Channel>()).Select((c, i) => new
                    {
                        dmx = i + 1,
                        type = ChannelTypeNames.NameOf(c.id),
                        name = c.title,
                        pixel = new { x = c.x, y = c.y },
                        min = c.min, max = c.max, @default = c.def, fix = c.fix,
                        preset = (c.values ?? new List<ChannelValue>()).Select(v => new { name = v.title, min = v.min, max = v.max }).ToList()
                    }).ToList()
                }).ToList(),
                beam = FixtureSpecRules.DescribeBeam(f.BeamSettings ?? new BeamSettings()),
                pan_tilt = FixtureSpecRules.DescribePanTilt(f.parameters),
                has_gdtf = f.HasGdtfData,
                usage
            };
        }
    }
}
