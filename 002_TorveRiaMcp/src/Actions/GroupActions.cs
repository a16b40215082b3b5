using System;
using System.Collections.Generic;
using System.Linq;
using TorveRia.Common;
using TorveRia.Common.Interfaces;
using TorveRia.Mcp.Hosting;
using TorveRia.Mcp.Permissions;
using NorraNia.Commands;
using NorraNia.Models;
using NorraNia.Patch;

namespace TorveRia.Mcp.Actions
{
    /// <summary>
    /// Group-fixture actions. All work runs through the MCP dispatcher; every mutation is an
    /// undoable command (or one batch) on the global commands manager, so a group edit can be
    /// undone from the program's history. `member_count` counts patches (a spline line counts
    /// its patches), `elements` counts group entries.
    /// </summary>
    public sealed class GroupActions : IGroupActions
    {
        private readonly IMcpDispatcher _dispatcher;
        private readonly ICurrentLsProjectService _projectSvc;

        public GroupActions(IMcpDispatcher dispatcher, ICurrentLsProjectService projectSvc) { _dispatcher = dispatcher; _projectSvc = projectSvc; }

        // ---- Reads ----

        /// <summary>All groups (summaries). `index` is the group's 1-based display position,
        /// the N of its hotkey.</summary>
        public object List()
        {
            // The whole read runs inside the dispatcher, so the group list is taken in one
            // consistent pass with any edit the dispatcher serializes.
            return _dispatcher.Invoke(() =>
            {
                var p = PatchLookup.Project(_projectSvc);
                var groups = p.GroupFixturesManager.Groups.OfType<GroupFixture>().ToList();
                return new
                {
                    groups = groups.Select(g => (object)Describe(g)).ToList(),
                    count = groups.Count,
                    hotkey_note = "hotkey N = the group's position: Ctrl+N assigns the selection to G{N}, N recalls it."
                };
            });
        }

        // ---- Mutating ----

        /// <summary>Create a group from fixtures and/or spline lines — fixtures_affected =
        /// resolved element count. The optional color is set in the same batch, so one undo
        /// takes back the whole create including the color.</summary>
        public object Create(string name, string[] elementGuids, string colorHex)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(name)) throw new McpToolException("name is required");
                var p = PatchLookup.Project(_projectSvc);
                var mgr = p.GroupFixturesManager;
                var mounts = PatchLookup.ResolveElements(p, elementGuids);
                // Uniquify the name up front so the returned group matches the request.
                string unique = HeaderHelper.GetUniqueName(mgr.Groups.OfType<INamedObject>(), name.Trim());
                var cm = GlobalCommands.CommandsManager;
                // Opening a batch makes the create and the optional color one history entry; if
                // either Execute throws, CancelBatch drops the partial batch instead of leaving it
                // open.
                cm.BeginBatch("mcp: create group");
                bool ok = false;
                GroupFixture group;
                try
                {
                    var cmd = new CreateGroupWithFixturesCommand(mounts, mgr, unique);
                    cm.Execute(cmd);
                    // Read the group back from the command, since the manager may hold several
                    // groups with similar names and the command knows which one it made.
                    group = cmd.CreatedGroup;
                    if (!string.IsNullOrWhiteSpace(colorHex))
                        cm.Execute(new ValueChangeCommand(v => group.ColorHex = (string)v, group.ColorHex, NormalizeColor(colorHex), "mcp: group color"));
                    ok = true;
                }
                finally
                {
                    if (ok) cm.EndBatch(); else cm.CancelBatch();
                }
                // fixtures_affected here is the number of resolved elements, not the patch count;
                // a spline line counts as one.
                return Describe(group, mounts.Count);
            });
        }

        /// <summary>Add fixtures/lines to a group; fixtures_affected is the growth of the group.</summary>
        public object AddFixtures(string groupId, string[] elementGuids)
        {
            return _dispatcher.Invoke(() =>
            {
                var p = PatchLookup.Project(_projectSvc);
                var group = RequireGroup(p, groupId);
                var mounts = PatchLookup.ResolveElements(p, elementGuids);
                // An empty resolve returns early so no empty command lands in the history.
                if (mounts.Count == 0) return Describe(group, 0);
                // Counting before and after reports the real growth, so members already in the
                // group do not inflate fixtures_affected.
                int before = group.Fixtures.Count;
                GlobalCommands.CommandsManager.Execute(new AddFixturesToGroupCommand(group, mounts, p.GroupFixturesManager));
                return Describe(group, group.Fixtures.Count - before);
            });
        }

        /// <summary>Remove fixtures/lines from a group. If the group is gone from the manager
        /// afterwards, that is reported as group_removed.</summary>
        public object RemoveFixtures(string groupId, string[] elementGuids)
        {
            return _dispatcher.Invoke(() =>
            {
                var p = PatchLookup.Project(_projectSvc);
                var mgr = p.GroupFixturesManager;
                var group = RequireGroup(p, groupId);
                // Only current members are kept, so an id that is not in the group neither counts
                // as affected nor reaches the delete command.
                var mounts = PatchLookup.ResolveElements(p, elementGuids).Where(group.Fixtures.Contains).ToList();
                if (mounts.Count == 0) return Describe(group, 0);
                GlobalCommands.CommandsManager.Execute(
                    new DeleteFixturesFromGroupCommand(group, mounts, mgr));
                // The command may drop the group from the manager once it is emptied; that is
                // detected afterwards rather than assumed.
                bool removed = !mgr.Groups.Contains(group);
                return new
                {
                    id = group.Id.ToString("N"),
                    fixtures_affected = mounts.Count,
                    fixtures_total_after = removed ? 0 : group.Fixtures.Count,
                    group_removed = removed
                };
            });
        }

        /// <summary>Rename a group (uniquified against the other groups). Empty/null rejected.</summary>
        public object Rename(string groupId, string name)
        {
            return _dispatcher.Invoke(() =>
            {
                if (string.IsNullOrWhiteSpace(name)) throw new McpToolException("name is required");
                var p = PatchLookup.Project(_projectSvc);
                var group = RequireGroup(p, groupId);
                // The group itself is excluded so renaming to its own current name does not get a
                // suffix added.
                var others = p.GroupFixturesManager.Groups.OfType<INamedObject>().Where(g => g != group);
                string unique = HeaderHelper.GetUniqueName(others, name.Trim());
                // The old value is captured before the setter runs, so the history entry can
                // restore it.
                RenameHistory.Commit(group.Header,
                    () => group.Header = unique,
                    () => group.Header,
                    v => group.Header = v);
                return Describe(group);
            });
        }

        /// <summary>Set (or clear, with an empty/null value) the group color.</summary>
        public object SetColor(string groupId, string colorHex)
        {
            return _dispatcher.Invoke(() =>
            {
                var p = PatchLookup.Project(_projectSvc);
                var group = RequireGroup(p, groupId);
                // An empty or whitespace value clears the color to null; anything else must pass
                // NormalizeColor or the call throws before any change.
                var hex = string.IsNullOrWhiteSpace(colorHex) ? null : NormalizeColor(colorHex);
                GlobalCommands.CommandsManager.Execute(
                    new ValueChangeCommand(v => group.ColorHex = (string)v, group.ColorHex, hex, "mcp: group color"));
                return Describe(group);
            });
        }

        /// <summary>Delete groups (at most 500 ids per call). Unknown ids are skipped
        /// silently — delete is idempotent.</summary>
        public object Delete(string[] groupIds)
        {
            return _dispatcher.Invoke(() =>
            {
                if (groupIds == null || groupIds.Length == 0) return (object)new { deleted = 0 };
                // The limit is checked before any lookup, so an oversized request changes nothing.
                if (groupIds.Length > 500) throw new McpToolException($"max {500} ids per call");
                var p = PatchLookup.Project(_projectSvc);
                var mgr = p.GroupFixturesManager;
                // Distinct so a duplicate id in the request does not delete the same group twice.
                var targets = groupIds.Select(id => FindGroup(p, id)).Where(g => g != null)
                                      .Cast<GroupFixture>().Distinct().ToList();
                // If no id resolves, no batch is opened, so nothing is added to the history.
                if (targets.Count == 0) return new { deleted = 0 };
                var cm = GlobalCommands.CommandsManager;
                cm.BeginBatch("mcp: delete groups");
                bool ok = false;
                try
                {
                    // All deletes sit in one batch so one undo restores every group from this
                    // call.
                    foreach (var g in targets) cm.Execute(new DeleteGroupCommand(g, mgr));
                    ok = true;
                }
                finally
                {
                    if (ok) cm.EndBatch(); else cm.CancelBatch();
                }
                return new { deleted = targets.Count };
            });
        }

        /// <summary>Page through a group's members (fixture or spline line) with cursor/limit
        /// paging.</summary>
        public object Members(string groupId, int? cursor, int? limit)
        {
            return _dispatcher.Invoke(() =>
            {
                var p = PatchLookup.Project(_projectSvc);
                var group = RequireGroup(p, groupId);
                int lim = Math.Clamp(limit ?? 100, 1, 500);
                // Negative cursors become 0; a limit outside 1..500 is clamped, e.g. limit 0 gives
                // 1 and 900 gives 500.
                int off = Math.Max(cursor ?? 0, 0);
                // A snapshot list keeps Skip, Take and the total count consistent with each other.
                var list = group.Fixtures.ToList();
                var page = list.Skip(off).Take(lim)
                               .Select(el => new
                               {
                                   id = PatchLookup.Id(el),
                                   name = el.Header ?? string.Empty,
                                   kind = el is FixturePatchSpline ? "spline" : "single"
                               }).ToList();
                return new
                {
                    group_id = group.Id.ToString("N"),
                    members = page,
                    total_count = list.Count,
                    next_cursor = off + page.Count < list.Count ? off + page.Count : (int?)null
                };
            });
        }

        // ---- Helpers ----

        /// <summary>Resolve a group by its GUID id. Null if unknown or unparsable.</summary>
        internal static GroupFixture FindGroup(ILSProject project, string id)
        {
            // Malformed ids return null rather than throwing, which lets Delete skip them.
            if (string.IsNullOrWhiteSpace(id) || !Guid.TryParse(id, out var g)) return null;
            return project.GroupFixturesManager.Groups.OfType<GroupFixture>().FirstOrDefault(x => x.Id == g);
        }

        internal static GroupFixture RequireGroup(ILSProject project, string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new McpToolException("group_id is required");
            return FindGroup(project, id)
                ?? throw new McpToolException("Group '" + id + "' not found. Use fixture_group_list.");
        }

        private static object Describe(GroupFixture g, int? affected = null)
        {
            int membership = 0;
            foreach (var el in g.Fixtures)
                membership += el is FixturePatchSpline line ? (line.FixturePatches?.Count() ?? 0) : 1;
            return new
            {
                id = g.Id.ToString("N"),
                name = g.Header ?? string.Empty,
                short_name = g.ShortName,
                index = g.DisplayIndex + 1,
                color_hex = g.ColorHex,
                elements = g.Fixtures.Count,
                member_count = membership,
                fixtures_affected = affected
            };
        }

        /// <summary>'#RRGGBB' or '#AARRGGBB' uppercase; throws on malformed input.</summary>
        internal static string NormalizeColor(string colorHex)
        {
            var h = colorHex.Trim();
            // The '#' is optional on input, so "ff8800" and "#ff8800" both give "#FF8800".
            if (!h.StartsWith("#")) h = "#" + h;
            // Length includes the '#': 7 for RRGGBB, 9 for AARRGGBB.
            if (h.Length != 7 && h.Length != 9) throw new McpToolException("color must be #RRGGBB or #AARRGGBB");
            for (int i = 1; i < h.Length; i++)
                if (!Uri.IsHexDigit(h[i])) throw new McpToolException("color must be #RRGGBB or #AARRGGBB");
            return h.ToUpperInvariant();
        }
    }
}
