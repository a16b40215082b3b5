namespace TorveRia.Mcp.Hosting
{
    /// <summary>
    /// Short overview the server hands to every client on connect (the MCP `instructions` field). It says
    /// what the program is and how the parts connect; the per action documentation sits in the tool
    /// descriptions. SmartAssembly renames the class, so the server locates the field by its type.
    /// </summary>
    public static class McpServerInstructions
    {
        /// <summary>
        /// Upper bound on the length of Text; keep the text under it when editing.
        /// </summary>
        public const int MaxLength = 2000;

        /// <summary>
        /// Step numbers are referred to elsewhere in the text ("steps 4 and 6", "after step 5");
        /// renumbering means updating those references. Tool names must match the registered tool
        /// names exactly, or clients call tools that do not exist.
        /// </summary>
        public const string Text =
            "TorveRia 4 is lighting-control software: fixtures are patched on a 2D mapping field (cells), shown in a 3D scene (meters, Z up) and driven by scenes (layers of effects).\n" +
            "Building a project from documentation: do it end to end, ask only if a required fact is missing, finish with a short report.\n" +
            "1. Look first: project_get_info, mapping_summary, device_list, scene_summary. project_new starts empty; delete its placeholder scenes you do not use.\n" +
            "2. Model: scene_import_model; its bounds_m says where it stands and how big it is. OBJ units are meters, file Y becomes scene Z. An FBX/USD file may carry the light lines and fixtures themselves: they arrive as scene splines and lights (extras.pixels_per_meter). For those, replace steps 4 and 6 with scene_transfer_to_mapping (use_camera lays them out as the camera sees them) and, after step 5, patch_move_to_port.\n" +
            "3. Field: choose cells per meter (1 pixel = 1 cell reads best), then mapping_set_field_size.\n" +
            "4. Fixtures: LED lines are splines (patch_add_batch, pixel_count). A port carries universes_per_port x 512 channels - split long lines so that each piece fits one port.\n" +
            "5. Devices: device_create_converter until there are enough ports; universes chain automatically. Pass port_id and group_name to patch_add_batch (one call per port).\n" +
            "6. 3D: scene_transfer_from_mapping fits the WHOLE patch box into width_m x height_m around the origin; then scene_set_transform - position_m is absolute, offset_m moves a group. Compare with the model's bounds_m.\n" +
            "7. Scenes: composition_add, composition_add_effect, composition_get_effect_params before setting values; composition_set_layer_groups cuts a layer by fixture groups. A drawing under the fixtures is a PictureFromFile layer with isBackground = true.\n" +
            "8. Check and save: verify_mapping, playback_play, scene_camera_set right before verify_screenshot, project_save.\n" +
            "Every edit is an undo step (history_undo). Art-Net output is switched on by the user.";
    }
}
