using OpenTK.Mathematics;

namespace Stubs.Tests;

// The renderer and scene rules rely on OpenTK's row-vector convention: p * View * Projection.
public class MathematicsTests
{
    [Fact]
    public void CameraMatricesProjectAsOpenGlAndInvertBackToTheEye()
    {
        var eye = new Vector3d(0, 0, 10);
        Matrix4d view = Matrix4d.LookAt(eye, Vector3d.Zero, Vector3d.UnitY);
        Matrix4d viewProjection = view * Matrix4d.CreatePerspectiveFieldOfView(Math.PI / 2, 1, 1, 100);

        Vector4d centre = Vector4d.TransformRow(new Vector4d(0, 0, 0, 1), viewProjection);
        Vector4d right = Vector4d.TransformRow(new Vector4d(1, 2, 0, 1), viewProjection);
        Vector4d near = Vector4d.TransformRow(new Vector4d(0, 0, 9, 1), viewProjection);

        Assert.Equal(10, centre.W, 9);
        Assert.Equal(0, centre.X, 9);
        Assert.InRange(centre.Z / centre.W, -1, 1);
        Assert.Equal(0.1, right.X / right.W, 9);
        Assert.Equal(0.2, right.Y / right.W, 9);
        Assert.Equal(-1, near.Z / near.W, 9);

        Matrix4d inverse = Matrix4d.Invert(view);
        Assert.Equal(eye, new Vector3d(inverse.M41, inverse.M42, inverse.M43));
        Assert.Throws<InvalidOperationException>(() => Matrix4d.Invert(Matrix4d.CreateScale(0)));
    }

    [Fact]
    public void RotationsTurnRightHandedAndProductsApplyLeftFirst()
    {
        Matrix4d rotate = Matrix4d.CreateFromAxisAngle(new Vector3d(0, 0, 2), Math.PI / 2);
        Matrix4d rotateThenMove = rotate * Matrix4d.CreateTranslation(5, 0, 0);

        Vector3d turned = Vector3d.TransformPosition(Vector3d.UnitX, rotate);
        Vector3d moved = Vector3d.TransformPosition(Vector3d.UnitX, rotateThenMove);

        Assert.True((turned - Vector3d.UnitY).Length < 1e-12);
        Assert.True((moved - new Vector3d(5, 1, 0)).Length < 1e-12);
        Assert.True((Vector3d.TransformPosition(Vector3d.UnitX, Matrix4d.CreateRotationZ(Math.PI / 2)) - turned).Length < 1e-12);
        Assert.Equal(24, (new Matrix4d(2, 0, 0, 0, 1, 3, 0, 0, 0, 0, 4, 0, 5, 6, 7, 1) * rotate).Determinant, 9);
    }
}
