using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;

namespace TorveRia.Common.PropertyValues;

/// <summary>
/// Двойной диапазон
/// </summary>
[TypeConverter(typeof(DoubleRangeTypeConverter))]
public readonly struct DoubleRange : IEquatable<DoubleRange>
{
    /// <summary>
    /// Создает новый экземпляр <see cref="DoubleRange" />
    /// </summary>
    /// <param name="start">Координата начала диапазона</param>
    /// <param name="end">Координата конца диапазона</param>
    /// <exception cref="T:System.ArgumentException">Диапазон содержит NaN.</exception>
    public DoubleRange(double start, double end)
    {
        // NaN is rejected up front because it compares false against everything, so the swap below
        // and Clamp could not order it; the exception names start even when only end is NaN.
        if (double.IsNaN(start) || double.IsNaN(end))
            throw new ArgumentException("Диапазон не может содержать NaN", nameof(start));
        
        // Автоматически нормализуем
        if (end < start)
        {
            // Reversed input is swapped rather than rejected, so Start <= End always holds; new
            // DoubleRange(5, 2) gives Start 2, End 5.
            Start = end;
            End = start;
            return;
        }
        
        Start = start;
        End = end;
    }

    /// <summary>
    /// Координата начала диапазона
    /// </summary>
    public double Start { get; }
    
    /// <summary>
    /// Координата конца диапазона
    /// </summary>
    public double End { get;}

    /// <summary>
    /// Returns a copy with both ends pulled into [minimum; maximum]; a reversed pair of bounds is
    /// swapped first, so Clamp(10, 0) acts as Clamp(0, 10).
    /// </summary>
    public DoubleRange Clamp(double minimum, double maximum)
    {
        if (minimum > maximum)
        {
            (minimum, maximum) = (maximum, minimum);
        }

        // Each end is clamped on its own. With range 2..5 and bounds 6..8, both ends become 6,
        // giving an empty range rather than an error.
        var start = Math.Clamp(Start, minimum, maximum);
        var end = Math.Clamp(End, minimum, maximum);
        
        // Start <= End holds before clamping and Math.Clamp keeps that order, so this guard only
        // adds safety; the constructor would swap a reversed pair anyway.
        if (end < start) 
            end = start;

        return new DoubleRange(start, end);
    }
    
    /// <summary>
    /// double.Equals treats NaN as equal to itself, but NaN never reaches here because the
    /// constructor throws.
    /// </summary>
    public bool Equals(DoubleRange other) => Start.Equals(other.Start) && End.Equals(other.End);

    public override bool Equals(object? obj) => obj is DoubleRange other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Start, End);

    /// <summary>Возвращает строковое представление диапазона.</summary>
    /// <returns>
    /// Представление строки объекта <see cref="DoubleRange" />, которое отображается в формате
    /// «Начало;Конец».
    /// </returns>
    public override string ToString()
    {
        // Invariant culture keeps the ';' form readable by the converter on any locale; a comma
        // decimal separator would otherwise clash with the ',' delimiter.
        IFormatProvider invariantCulture = CultureInfo.InvariantCulture;
        IFormatProvider provider = invariantCulture;
        var interpolatedStringHandler = new DefaultInterpolatedStringHandler(1, 2, invariantCulture);
        interpolatedStringHandler.AppendFormatted(Start);
        interpolatedStringHandler.AppendLiteral(";");
        interpolatedStringHandler.AppendFormatted(End);
        return string.Create(provider, ref interpolatedStringHandler);
    }
}

/// <summary>
/// String form is 'start;end' in invariant culture, matching DoubleRange.ToString, so text written
/// by either side round-trips.
/// </summary>
internal sealed class DoubleRangeTypeConverter : TypeConverter
{
    /// <summary>Возвращает, может ли этот преобразователь типов преобразовать объект заданного типа в тип
    /// <see cref="DoubleRange" />, используя заданный контекст.</summary>
    /// <returns>Значение true в случае успеха; в противном случае — значение false.</returns>
    /// <param name="context">Интерфейс <see cref="T:System.ComponentModel.ITypeDescriptorContext" />, представляющий
    /// контекст форматирования данного преобразователя.</param>
    /// <param name="sourceType">Тип, который нужно проверить на возможность преобразования.</param>
    public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) =>
        sourceType == typeof (string) || base.CanConvertFrom(context, sourceType);

    /// <summary>Преобразует заданный объект в соответствующий ему тип
    /// <see cref="DoubleRange" />.</summary>
    /// <returns>Объект, представляющий результат преобразования.</returns>
    /// <param name="context">Интерфейс <see cref="T:System.ComponentModel.ITypeDescriptorContext" />, представляющий
    /// контекст форматирования данного преобразователя.</param>
    /// <param name="culture">Объект <see cref="T:System.Globalization.CultureInfo" />, содержащий атрибуты языка и региональных
    /// параметров.</param>
    /// <param name="value">Объект, который необходимо преобразовать.</param>
    /// <exception cref="T:System.FormatException">Необработанное исключение преобразователя.</exception>
    /// <exception cref="T:System.NotSupportedException">Невозможно преобразовать тип <paramref name="value" />.</exception>
    public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
    {
        if (value is not string raw)
        {
            return base.ConvertFrom(context, culture, value);
        }
        
        // ';', ',' and space are all accepted as separators, and runs of them collapse, so "1, 2"
        // and "1;2" both parse. A comma cannot serve as a decimal mark here.
        var parts = raw.Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries);
   
        // Exactly two numbers are required; "1;2;3" or a single value is a FormatException, not a
        // partial parse.
        if (parts.Length != 2 
            || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var start) 
            || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var end))
        {
            throw new FormatException($"Невозможно разобрать диапазон: '{raw}'. Ожидается формат 'start;end'.");
        }
        
        // Reversed text such as "5;2" is normalised by the constructor to 2..5.
        return new DoubleRange(start, end);
    }

    /// <summary>Возвращает, может ли этот преобразователь типов преобразовать объект в данном типе, используя заданный
    /// контекст.</summary>
    /// <returns>Значение true в случае успеха; в противном случае — значение false.</returns>
    /// <param name="context">Интерфейс <see cref="T:System.ComponentModel.ITypeDescriptorContext" />, представляющий
    /// контекст форматирования данного преобразователя.</param>
    /// <param name="destinationType">Тип, в который необходимо выполнить преобразование.</param>
    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType) =>
        destinationType == typeof (string) || base.CanConvertTo(context, destinationType);

    /// <summary>Преобразует заданное значение в заданный тип <see cref="T:System.String" />.</summary>
    /// <returns>Объект, представляющий результат преобразования.</returns>
    /// <param name="context">Интерфейс <see cref="T:System.ComponentModel.ITypeDescriptorContext" />, представляющий
    /// контекст форматирования данного преобразователя.</param>
    /// <param name="culture">Объект <see cref="T:System.Globalization.CultureInfo" />, содержащий атрибуты языка и региональных
    /// параметров.</param>
    /// <param name="value">Объект, который необходимо преобразовать.</param>
    /// <param name="destinationType">Тип, в который необходимо выполнить преобразование.</param>
    /// <exception cref="T:System.ArgumentNullException">Параметр <paramref name="destinationType" /> — null.</exception>
    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        // Same formatting as DoubleRange.ToString; keep the two in step so that the output parses
        // back through ConvertFrom.
        if (destinationType == typeof (string) && value is DoubleRange doubleRange)
        {
            IFormatProvider invariantCulture = CultureInfo.InvariantCulture;
            IFormatProvider provider = invariantCulture;
            var interpolatedStringHandler = new DefaultInterpolatedStringHandler(1, 2, invariantCulture);
            interpolatedStringHandler.AppendFormatted(doubleRange.Start);
            interpolatedStringHandler.AppendLiteral(";");
            interpolatedStringHandler.AppendFormatted(doubleRange.End);
            return string.Create(provider, ref interpolatedStringHandler);
        }
        return base.ConvertTo(context, culture, value, destinationType);
    }
}
