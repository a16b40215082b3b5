namespace TorveRia.Common.Records;
/// <summary>
/// Определяет корреляцию индекса канала и его изменённого значения.
/// </summary>
/// <param name="Index">Индекс канала.</param>
/// <param name="Value">Значение канала.</param>
public sealed record ChangedChannel(int Index, byte Value);
