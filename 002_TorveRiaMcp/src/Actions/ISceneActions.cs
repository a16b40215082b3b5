/*
 * Declares scene operations on objects addressed by string ids, covering listing, transforms,
 * folders, transfer to and from the mapping field, model import, camera and environment. Only
 * model import is asynchronous.
 */
using System.Threading.Tasks;

namespace TorveRia.Mcp.Actions
{
    public interface ISceneActions
    {
        object Summary();

        /// <summary>
        /// Pages through objects of one kind, with cursor and limit both nullable.
        /// </summary>
        object ListObjects(string kind, int? cursor, int? limit);

        /// <summary>
        /// Places mapping elements, given by GUID strings, into the scene on the named plane, sized
        /// by width and height in meters.
        /// </summary>
        object TransferFromMapping(string[] elementGuids, string plane, double? widthM, double? heightM, bool? keepAspect);

        object TransferToMapping(string[] sceneIds, int? pixelsPerSpline, string pointFixtureRef, bool? useCamera, string splineFixtureRef);

        object SetTransform(string[] sceneIds, SceneTransformSpec spec);

        object DeleteObjects(string[] sceneIds);

        object Rename(string sceneId, string name);

        object SetModelNormals(string[] sceneIds, string mode, double? angleDeg);

        object CreateFolder(string name, string[] sceneIds, string colorHex);

        object MoveToFolder(string[] sceneIds, string folderId);

        Task<object> ImportModelAsync(string path, string mode, string content, ModelExtrasSpec extras);

        object SetCamera(SceneCameraSpec spec);

        object GetEnvironment();

        object SetEnvironment(SceneEnvironmentSpec spec);
    }
}
