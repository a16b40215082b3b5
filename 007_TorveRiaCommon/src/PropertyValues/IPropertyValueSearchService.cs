namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Finds a property value of the current project by its GUID, or a global control (such as "brightness") by name;
/// null when there is none.
/// </summary>
public interface IPropertyValueSearchService
{
    IPropertyValueBase? Find(Guid id);

    IPropertyValueBase? FindGlobalControl(string name);
}
