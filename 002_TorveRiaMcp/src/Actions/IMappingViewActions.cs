namespace TorveRia.Mcp.Actions;

public interface IMappingViewActions
{
    /// <summary>Resize the mapping field (grid).</summary>
    object SetFieldSize(int width, int height);

    /// <summary>
    /// Reads and writes the mapping view through MappingViewSpec.
    /// </summary>
    object GetView();
    object SetView(MappingViewSpec spec);
}
