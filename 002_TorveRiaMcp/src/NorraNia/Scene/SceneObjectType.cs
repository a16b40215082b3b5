namespace NorraNia
{
    /// <summary>
    /// The kinds of object the 3D scene holds. The names are stored in project files.
    /// </summary>
    public enum SceneObjectType
    {
        Folder,
        DmxFixture,
        PictureFut,
        PictureFix,
        AtemSwitcher,
        Multicam,
        Spline,
        BoxSpline,
        CylinderSpline,
        StarSpline,
        ChristmasTreeSpline,
        FanSpline,
        Cloner,
        Projection,
        CameraView,
        LockableCameraView,
        Box,
        Screen,
        Cylinder,
        Sphere,
        CloudLong,
        CloudWide,
        ObjModel,
        LEDScreen,
        MSDFText
    }
}
