/*
 * Decides whether a command may run under the current project role, and holds two lookup tables
 * from names to the capability they need. CanExecute checks a command's own IRoleRestrictedCommand
 * marker first. Unmarked commands are looked up by their runtime type name in the undo table, and
 * any command found in neither place is allowed. The second table maps registry keys to
 * capabilities and is only reachable through TryGetRegistryCapability, for wiring RoleGatedCommand
 * wrappers. Both tables are filled once by static initialisers and only read afterwards. Their
 * keys use the default ordinal, case-sensitive string comparison, so renaming a command type or a
 * registry key silently drops its gate.
 */
using TorveRia.Common.Roles;
using System.Collections.Generic;

namespace TorveRia.Common.Roles
{
    /// <summary>
    /// Is een undo-commando in deze build toegestaan, op basis van de rol (en het toestel) die het
    /// oorspronkelijk heeft uitgevoerd? Commando's kennen geen gemeenschappelijke klasse, dus de
    /// mapping zit hier — aan één kant — gekoppeld aan de commando-TYPENAAM (het stabiele sleutel-
    /// deel van <c>CommandBase.GetCommandName()</c>). Een commando dat hier ontbreekt is NIET
    /// gemapt: undo ervan is altijd toegestaan.
    /// </summary>
    public static class RoleCommandPolicy
    {
        /// <summary>
        /// Is het commando nu toegestaan? Volgt de <see cref="IRoleRestrictedCommand"/>-markering op
        /// het commando zelf. Een niet-gemarkeerd commando valt terug op de undo-mapping; staat het
        /// daar ook niet in, dan is het altijd toegestaan.
        /// </summary>
        public static bool CanExecute(object command)
        {
            // A null command is treated as allowed: it returns true without any capability check
            // or notification. The early return also keeps the GetType call further down from
            // throwing a NullReferenceException on null.
            if (command == null) return true;
            // The marker takes precedence over the table. A command implementing
            // IRoleRestrictedCommand is never looked up in UndoCommandCapabilities, even if its
            // type name is also listed there. Only unmarked commands fall through to the lookup by
            // GetType().Name. That name drops the namespace, and for a generic type it carries a
            // backtick and arity suffix (such as "Foo`1"), so a generic type never matches these
            // plain keys. For example, an unmarked DeleteSceneCommand maps to EditScene and the
            // result is CheckOrNotify(EditScene), while an unlisted type name makes TryGetValue
            // fail and yields true.
            if (command is IRoleRestrictedCommand restricted)
            {
                // RequiredCapability is nullable and is read once into a local, so the property is
                // evaluated only once per call. A null value means the marked command declares no
                // requirement right now, and it is then allowed unconditionally. This lets a
                // single command type switch its gate on or off depending on its own state.
                ProjectCapability? required = restricted.RequiredCapability;
                // The || operator short-circuits, so CheckOrNotify runs only when a capability is
                // actually required, and nothing is notified for commands that need none. When it
                // does run, its boolean answer is the verdict: with a required EditPatch, the
                // command is allowed exactly when CheckOrNotify(EditPatch) returns true.
                return !required.HasValue || ProjectRoles.CheckOrNotify(required.Value);
            }
            // Niet gemarkeerd: misschien een undo — aan één kant via de mapping handhaven.
            return !UndoCommandCapabilities.TryGetValue(command.GetType().Name, out ProjectCapability cap)
                   || ProjectRoles.CheckOrNotify(cap);
        }

        /// <summary>
        /// Registry-sleutel → vereiste capability, voor de commando's die via een
        /// <see cref="RoleGatedCommand"/> bedraad zijn.
        /// </summary>
        public static bool TryGetRegistryCapability(string key, out ProjectCapability capability)
            => RegistryKeyCapabilities.TryGetValue(key, out capability);

        /// <summary>Commandotype (zonder generics/assembly/namespace) → vereiste capability.</summary>
        private static readonly Dictionary<string, ProjectCapability> UndoCommandCapabilities = new()
        {
            // Patch
            ["AddSingleFixtureCommand"] = ProjectCapability.EditPatch,
            ["AddRangeFixtureCommand"] = ProjectCapability.EditPatch,
            ["AddGroupFixtureCommand"] = ProjectCapability.EditPatch,
            ["DeleteFixturesCommand"] = ProjectCapability.EditPatch,
            ["DeleteGroupOrFixtureCommand"] = ProjectCapability.EditPatch,
            ["DragDropFixturesToPortCommand"] = ProjectCapability.EditPatch,
            ["CalculateAutoAddressCommand"] = ProjectCapability.EditPatch,
            ["AddArtNetControllerCommand"] = ProjectCapability.EditPatch,
            ["DeleteArtNetControllerCommand"] = ProjectCapability.EditPatch,
            ["DeleteTorveRiaControllerCommand"] = ProjectCapability.EditPatch,
            ["AddTorveRiaPlayerCommand"] = ProjectCapability.EditPatch,
            ["DuplicateArtNetControllerCommand"] = ProjectCapability.EditPatch,
            ["DuplicateTorveRiaPlayerCommand"] = ProjectCapability.EditPatch,
            ["DeleteUsbDmxControllerCommand"] = ProjectCapability.EditPatch,
            ["AddStandaloneConverterCommand"] = ProjectCapability.EditPatch,
            ["DeleteStandaloneConverterCommand"] = ProjectCapability.EditPatch,
            ["MoveConverterCommand"] = ProjectCapability.EditPatch,
            ["MoveConvertersCommand"] = ProjectCapability.EditPatch,
            ["SetFixtureTypeCommand"] = ProjectCapability.EditPatch,
            ["SetUseInternalConverterCommand"] = ProjectCapability.EditPatch,
            ["ChangeDeviceModelCommand"] = ProjectCapability.EditPatch,
            ["UpdateTorveRiaPlayerSettingsCommand"] = ProjectCapability.EditPatch,
            ["AutoCreateFromUnlinkedMacroCommand"] = ProjectCapability.EditPatch,
            // Mapping
            ["MoveSelectedFixturesCommand"] = ProjectCapability.EditMapping,
            ["MoveSelectedObjectCommand"] = ProjectCapability.EditMapping,
            ["TransformScaleFixturesCommand"] = ProjectCapability.EditMapping,
            ["AlignFixturesCommand"] = ProjectCapability.EditMapping,
            ["FlipFixturesHorizontalCommand"] = ProjectCapability.EditMapping,
            ["FlipFixturesVerticalCommand"] = ProjectCapability.EditMapping,
            ["ConvertToSplineCommand"] = ProjectCapability.EditMapping,
            ["ConvertToFixturesCommand"] = ProjectCapability.EditMapping,
            ["CloneFixtureToolApplyCommand"] = ProjectCapability.EditMapping,
            ["FixturePatchSplineReverseCommand"] = ProjectCapability.EditMapping,
            ["AddSplinePointCommand"] = ProjectCapability.EditMapping,
            ["DeleteSPointCommand"] = ProjectCapability.EditMapping,
            ["DeleteControlPointCommand"] = ProjectCapability.EditMapping,
            ["SetFixtureProjectionsCommand"] = ProjectCapability.EditMapping,
            ["SwapFixtureProjectionsCommand"] = ProjectCapability.EditMapping,
            // Scene
            ["CreateSceneItemCommand"] = ProjectCapability.EditScene,
            ["DeleteSceneCommand"] = ProjectCapability.EditScene,
            ["ReplaceSceneItemCommand"] = ProjectCapability.EditScene,
            ["MoveSceneItemCommand"] = ProjectCapability.EditScene,
            ["RotateSceneItemCommand"] = ProjectCapability.EditScene,
            ["ScaleSceneItemCommand"] = ProjectCapability.EditScene,
            ["TransformSceneItemsCommand"] = ProjectCapability.EditScene,
            ["TransferFixtureDataCommand"] = ProjectCapability.EditScene,
            ["TransferFixtureAttributesCommand"] = ProjectCapability.EditScene,
            ["DublicateSceneItemsCommand"] = ProjectCapability.EditScene,
            ["ImportSceneObjectsCommand"] = ProjectCapability.EditScene,
            ["ImportedModelMaterialsCommand"] = ProjectCapability.EditScene,
            ["GroupSelectedCommand"] = ProjectCapability.EditScene,
            ["UngroupCommand"] = ProjectCapability.EditScene,
            ["CreateGroupSceneItemCommand"] = ProjectCapability.EditScene,
            ["AddSceneSplinePointCommand"] = ProjectCapability.EditScene,
            ["MoveSPointSceneCommand"] = ProjectCapability.EditScene,
            ["DeleteScreensCommand"] = ProjectCapability.EditScene,
        };

        /// <summary>Registry-sleutel → vereiste capability.</summary>
        private static readonly Dictionary<string, ProjectCapability> RegistryKeyCapabilities = new()
        {
            // Scene — aanmaak/selectie/wijziging
            ["SceneCreateFixture"] = ProjectCapability.EditScene,
            ["SceneCreateProjection"] = ProjectCapability.EditScene,
            ["CloneSceneTool"] = ProjectCapability.EditScene,
            ["EditSceneItemAxisTool"] = ProjectCapability.EditScene,
            ["AddSplineSceneTool"] = ProjectCapability.EditScene,
            ["CreateSceneLineShape"] = ProjectCapability.EditScene,
            ["CreateSceneCircleShape"] = ProjectCapability.EditScene,
            ["CreateSceneRectangleShape"] = ProjectCapability.EditScene,
            ["CreateScenePolylineShape"] = ProjectCapability.EditScene,
            ["SceneCreateLedPanel"] = ProjectCapability.EditScene,
            ["SceneCreateStrip"] = ProjectCapability.EditScene,
            ["SceneCreateSplineCloner"] = ProjectCapability.EditScene,
            ["SceneMirrorX"] = ProjectCapability.EditScene,
            ["SceneMirrorY"] = ProjectCapability.EditScene,
            ["SceneMirrorZ"] = ProjectCapability.EditScene,
            ["SceneCreate3dObject"] = ProjectCapability.EditScene,
            ["SceneCreateImportedModel"] = ProjectCapability.EditScene,
            ["SceneCreateCamera"] = ProjectCapability.EditScene,
            ["SceneCreateCameraFromView"] = ProjectCapability.EditScene,
            ["SceneCreatePointLight"] = ProjectCapability.EditScene,
            ["SceneCreateSpotLight"] = ProjectCapability.EditScene,
            ["SceneCreateRectLight"] = ProjectCapability.EditScene,
            ["SceneCreateReflectionProbe"] = ProjectCapability.EditScene,
            ["SceneCreateSun"] = ProjectCapability.EditScene,
            ["SceneCreateMoon"] = ProjectCapability.EditScene,
            ["SceneLightingPresetDay"] = ProjectCapability.EditScene,
            ["SceneLightingPresetEvening"] = ProjectCapability.EditScene,
            ["SceneLightingPresetNight"] = ProjectCapability.EditScene,
            ["SceneCreateText"] = ProjectCapability.EditScene,
            ["SceneCreatePlane"] = ProjectCapability.EditScene,
            ["SceneCreateLedScreen"] = ProjectCapability.EditScene,
            ["SceneCreateBox"] = ProjectCapability.EditScene,
            ["SceneCreateSphere"] = ProjectCapability.EditScene,
            ["SceneCreateCylinder"] = ProjectCapability.EditScene,
            ["TubeGridGenerator"] = ProjectCapability.EditScene,
            ["DeleteSceneItem"] = ProjectCapability.EditScene,
            ["GroupSelected"] = ProjectCapability.EditScene,
            ["UngroupSelected"] = ProjectCapability.EditScene,
            ["MagicButtonScene"] = ProjectCapability.EditScene,
            ["ImportDialuxDxf"] = ProjectCapability.EditScene,
            ["ImportDialuxIfc"] = ProjectCapability.EditScene,
            ["ImportDialuxDwg"] = ProjectCapability.EditScene,
            ["ImportDialuxEvo"] = ProjectCapability.EditScene,
            ["ImportDialuxAny"] = ProjectCapability.EditScene,
            // Mapping
            ["SelectAndTransformFixture"] = ProjectCapability.EditMapping,
            ["OpenAlignmentTool"] = ProjectCapability.EditMapping,
            ["FlipFixtureHorizontal"] = ProjectCapability.EditMapping,
            ["FlipFixtureVertical"] = ProjectCapability.EditMapping,
            ["ConvertToSpline"] = ProjectCapability.EditMapping,
            ["ConvertToFixtures"] = ProjectCapability.EditMapping,
            ["EditSplineFixtureTool"] = ProjectCapability.EditMapping,
            ["AddSingleFixtureTool"] = ProjectCapability.EditMapping,
            ["AddSplineFixtureTool"] = ProjectCapability.EditMapping,
            ["CloneFixtureTool"] = ProjectCapability.EditMapping,
            ["MagicButton2DScene"] = ProjectCapability.EditMapping,
            ["ImportDxf"] = ProjectCapability.EditMapping,
            // Patch
            ["SelectFixtureType"] = ProjectCapability.EditPatch,
            ["AutoCreateFromUnlinked"] = ProjectCapability.EditPatch,
        };
    }
}
