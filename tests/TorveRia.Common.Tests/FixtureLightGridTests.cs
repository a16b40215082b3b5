/*
 * Tests that FixtureLightGrid, built from round lights, returns for each point only the indices of
 * lights whose range reaches it, and that box queries agree. Build must run before Lookup or
 * AnyInBox, and an empty input must give an empty grid.
 */
using OpenTK.Mathematics;
using TorveRia.Common.Interfaces.Graphics;

namespace TorveRia.Common.Tests;

public class FixtureLightGridTests
{
    // Kind 1 (a round light): ((int)(W + 0.5) >> 1) & 7 == 1.
    private static FixtureLightInstance Round(float x, float y, float z, float range) => new()
    {
        PosRange = new Vector4(x, y, z, range),
        UvFlags = new Vector4(0, 0, 0, 2),
    };

    [Fact]
    public void Each_light_is_found_only_in_the_cells_its_range_reaches()
    {
        // Light 0 sits alone at the origin, and lights 1 and 2 overlap near x = 20 with range 1,
        // so the point x = 10 lies outside every range.
        var lights = new[] { Round(0, 0, 0, 1), Round(20, 0, 0, 1), Round(20, 0, 0.5f, 1) };
        var grid = new FixtureLightGrid();
        grid.Build(lights, lights.Length);

        Assert.Equal(3, grid.PlannedCount);
        Assert.True(grid.CellCount > 1);
        Assert.Equal(new uint[] { 0 }, grid.Lookup(Vector3.Zero).ToArray());
        // Indices come back in input order.
        Assert.Equal(new uint[] { 1, 2 }, grid.Lookup(new Vector3(20, 0, 0)).ToArray());
        Assert.True(grid.Lookup(new Vector3(10, 0, 0)).IsEmpty);
        Assert.True(grid.Lookup(new Vector3(100, 0, 0)).IsEmpty);
        // A box around x = 20 touches lights, while one around x = 10 touches none.
        Assert.True(grid.AnyInBox(new Vector3(19, -1, -1), new Vector3(21, 1, 1)));
        Assert.False(grid.AnyInBox(new Vector3(9, -1, -1), new Vector3(11, 1, 1)));
    }

    [Fact]
    public void No_lights_give_an_empty_grid()
    {
        var grid = new FixtureLightGrid();
        grid.Build(ReadOnlySpan<FixtureLightInstance>.Empty, 0);
        Assert.Equal(0, grid.IndexCount);
        Assert.True(grid.Lookup(Vector3.Zero).IsEmpty);
    }
}
