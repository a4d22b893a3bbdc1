namespace FendaVia.Em2s.TimeSeries.DataSamples;

using Microsoft.Extensions.Options;

/// <summary>
/// Converts data sample values to and from the values that the database stores.
/// </summary>
public interface IDataSampleValueConverter<TValue>
{
    /// <summary>Converts a stored value to a sample value.</summary>
    TValue ConvertFrom(object value);

    /// <summary>Converts a sample value to a stored value.</summary>
    object ConvertTo(TValue value);
}

/// <summary>
/// Stores <see cref="double"/> values as they are.
/// </summary>
public sealed class DoubleDataSampleValueConverter : IDataSampleValueConverter<double>
{
    private DoubleDataSampleValueConverter()
    {
    }

    /// <summary>Gets the shared instance.</summary>
    public static DoubleDataSampleValueConverter Instance { get; } = new();

    /// <inheritdoc/>
    public double ConvertFrom(object value) => Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc/>
    public object ConvertTo(double value) => value;
}

/// <summary>
/// Serializes sample values to bytes and back; the caller provides it.
/// </summary>
public interface IDataSampleValueBinarySerializer<TValue>
{
    /// <summary>Serializes <paramref name="value"/>.</summary>
    byte[] Serialize(TValue value);

    /// <summary>Deserializes <paramref name="data"/>.</summary>
    TValue Deserialize(byte[] data);
}

/// <summary>
/// Stores values as the bytes that a <see cref="IDataSampleValueBinarySerializer{TValue}"/> gives.
/// </summary>
public class BinaryDataSampleValueConverter<TValue> : IDataSampleValueConverter<TValue>
{
    private readonly IDataSampleValueBinarySerializer<TValue> serializer;

    /// <summary>Initializes a new instance of the <see cref="BinaryDataSampleValueConverter{TValue}"/> class.</summary>
    public BinaryDataSampleValueConverter(IDataSampleValueBinarySerializer<TValue> serializer, IOptions<TimeSeriesRepositoryOptions> options)
    {
        ValidationHelper.IsNotNull(serializer, nameof(serializer));
        ValidationHelper.IsNotNull(options, nameof(options));

        this.serializer = serializer;
    }

    /// <inheritdoc/>
    public TValue ConvertFrom(object value) => this.serializer.Deserialize((byte[])value);

    /// <inheritdoc/>
    public object ConvertTo(TValue value) => this.serializer.Serialize(value);
}
