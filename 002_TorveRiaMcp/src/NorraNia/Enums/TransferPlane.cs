namespace NorraNia.Enums
{
    /// <summary>
    /// The plane the 2D mapping is laid on when patch elements go to the 3D scene:
    /// XY the floor, XZ a wall facing -Y, YZ a side wall.
    /// </summary>
    public enum TransferPlane
    {
        XY,
        XZ,
        YZ
    }
}
