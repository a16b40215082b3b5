namespace TorveRia.Common.Interfaces.Diagnostics;

/// <summary>
/// Состояние вывода SPI-8 для одного физического порта.
/// </summary>
/// <param name="Port">Индекс физического порта.</param>
/// <param name="Universe">Базовый DMX-universe линии.</param>
/// <param name="Count">Количество пикселей на линии.</param>
/// <param name="Pixels">Пикселей за пакет.</param>
/// <param name="Reverse">Инвертированное направление на линии.</param>
public sealed record Spi8OutputInfo(int Port, int Universe, int Count, int Pixels, bool Reverse);
