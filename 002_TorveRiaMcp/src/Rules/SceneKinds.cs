/*
 * Maps engine SceneObjectType values onto a fixed set of lower-case kind strings, and parses
 * user-written kind filters onto the same set. Of folds several engine types into one kind and
 * sends any type it does not list to Other. ParseFilter normalizes the text, turns aliases into
 * canonical names, and accepts only members of All; any other value throws.
 */
using TorveRia.Mcp.Permissions;

namespace TorveRia.Mcp.Rules;

/// <summary>
/// The portable object "kind" vocabulary shared by scene_list_objects,
/// scene_get_object and scene_set_object_transform, so SceneObjectType names
/// are never exposed as the AI contract.
/// </summary>
public static class SceneKinds
{
    public const string Folder = "folder";
    public const string Fixture = "fixture";
    public const string Spline = "spline";
    public const string Cloner = "cloner";
    public const string Projection = "projection";
    public const string Camera = "camera";
    public const string Mesh = "mesh";
    public const string Model = "model";
    public const string LedScreen = "led_screen";
    public const string Text = "text";
    public const string Other = "other";

    /// <summary>
    /// ParseFilter accepts only names in this list and prints it in its error, so a new kind
    /// constant must be added here to be usable as a filter.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [Folder, Fixture, Spline, Cloner, Projection, Camera, Mesh, Model, LedScreen, Text, Other];

    /// <summary>
    /// The default arm means any engine type not named here is reported as "other".
    /// </summary>
    public static string Of(NorraNia.SceneObjectType type) => type switch
    {
        NorraNia.SceneObjectType.DmxFixture
            or NorraNia.SceneObjectType.PictureFut
            or NorraNia.SceneObjectType.AtemSwitcher
            or NorraNia.SceneObjectType.PictureFix
            or NorraNia.SceneObjectType.Multicam => Fixture,
        NorraNia.SceneObjectType.BoxSpline
            or NorraNia.SceneObjectType.CylinderSpline
            or NorraNia.SceneObjectType.StarSpline
            or NorraNia.SceneObjectType.ChristmasTreeSpline
            or NorraNia.SceneObjectType.FanSpline
            or NorraNia.SceneObjectType.Spline => Spline,
        NorraNia.SceneObjectType.Cloner => Cloner,
        NorraNia.SceneObjectType.Projection => Projection,
        NorraNia.SceneObjectType.CameraView
            or NorraNia.SceneObjectType.LockableCameraView => Camera,
        NorraNia.SceneObjectType.Box
            or NorraNia.SceneObjectType.Screen
            or NorraNia.SceneObjectType.Cylinder
            or NorraNia.SceneObjectType.Sphere
            or NorraNia.SceneObjectType.CloudLong
            or NorraNia.SceneObjectType.CloudWide => Mesh,
        NorraNia.SceneObjectType.ObjModel => Model,
        NorraNia.SceneObjectType.LEDScreen => LedScreen,
        NorraNia.SceneObjectType.MSDFText => Text,
        NorraNia.SceneObjectType.Folder => Folder,
        _ => Other
    };

    /// <summary>Accepted filter aliases on top of the canonical kind names.</summary>
    public static string? ParseFilter(string? text)
    {
        // A missing or blank filter returns null rather than throwing.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Lower-casing plus turning '-' and ' ' into '_' lets "LED-Screen" and "Led Screen" both
        // become "led_screen".
        var value = text.Trim().ToLowerInvariant().Replace("-", "_").Replace(" ", "_");
        // Values with no alias fall through unchanged and must then match a canonical name, so
        // "other" itself is a valid filter.
        value = value switch
        {
            "fixtures" or "light" or "lights" => Fixture,
            "curve" or "splines" => Spline,
            "group" or "groups" or "folders" => Folder,
            "models" or "imported_model" => Model,
            "mesh" or "meshes" or "object" or "objects" or "primitive" => Mesh,
            "cameras" => Camera,
            "screen" or "ledscreen" => LedScreen,
            _ => value
        };

        foreach (var kind in All)
        {
            if (kind == value)
                return kind;
        }

        // The message quotes the caller's original text, not the normalized value.
        throw new McpToolException($"kind '{text}' is unknown; use one of: {string.Join(", ", All)}");
    }
}
