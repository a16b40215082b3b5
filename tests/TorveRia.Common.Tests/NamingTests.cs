/*
 * Tests the naming helpers and the tree nodes. GetUniqueName picks the lowest free three-digit
 * number, NaturalCompare orders digit runs by value, and Node sets the parent on add, keeps
 * parents correct in a deep clone and builds index paths.
 */
namespace TorveRia.Common.Tests;

public class NamingTests
{
    [Theory]
    [InlineData(new string[0], "Layer", "Layer")]
    [InlineData(new[] { "Layer" }, "Layer", "Layer001")]
    [InlineData(new[] { "Layer", "Layer001", "Layer003" }, "Layer", "Layer002")]
    [InlineData(new[] { "Layer002" }, "Layer002", "Layer001")]
    [InlineData(new[] { "Other" }, "Layer005", "Layer005")]
    public void Unique_name_takes_the_lowest_free_number(string[] existing, string wanted, string expected)
    {
        Assert.Equal(expected, HeaderHelper.GetUniqueName(existing, wanted));
    }

    [Fact]
    public void Natural_order_compares_numbers_by_value()
    {
        var names = new List<string> { "CH10", "CH04EMG", "CH02", "CH04 EMG", "CH002" };
        names.Sort(HeaderHelper.NaturalCompare);
        // CH02 and CH002 have equal value and keep the shorter form first. The space makes "CH04
        // EMG" sort before "CH04EMG".
        Assert.Equal(new[] { "CH02", "CH002", "CH04 EMG", "CH04EMG", "CH10" }, names);
    }

    [Fact]
    public void Tree_nodes_adopt_children_and_clone_deeply()
    {
        var root = new Node();
        var child = new Node();
        root.Nodes.Add(child);
        child.Nodes.Add(new Node());
        Assert.Same(root, child.Parent);

        Node copy = root.DeepClone();
        Assert.Single(copy.Nodes);
        // The cloned child points to the clone, not to the original root.
        Assert.Same(copy, copy.Nodes[0].Parent);
        Assert.Single(copy.Nodes[0].Nodes);
        // The path lists child indices from the root, joined by dots.
        Assert.Equal("0.0", root.Nodes[0].Nodes[0].GetPath());
    }
}
