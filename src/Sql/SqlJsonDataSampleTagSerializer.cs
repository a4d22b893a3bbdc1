using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using FendaVia.Em2s.Diagnostics;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Provides methods to serialize data sample tags to and deserialize data sample tags from JSON.
/// </summary>
/// <remarks>This class cannot be inherited.</remarks>
internal static class SqlJsonDataSampleTagSerializer
{
    /// <summary>
    /// Serializes the specified collection of <see cref="DataSampleTag"/>s into a JSON text.
    /// </summary>
    /// <param name="tags">The collection of <see cref="DataSampleTag"/>s to serialize.</param>
    /// <returns>The JSON text resulted from the serialization of <paramref name="tags"/>.</returns>
    public static string Serialize(IEnumerable<DataSampleTag> tags)
    {
        // Output is an array of arrays, one for each tag: ["name"] or ["name","value"]; the value
        // is left out when null rather than written as null.
        ValidationHelper.AllItemsAreNotNull(tags, nameof(tags));

        using(StringWriter sw = new StringWriter())
        using (JsonTextWriter writer = new(sw))
        {
            writer.WriteStartArray();
            foreach (DataSampleTag tag in tags)
            {
                writer.WriteStartArray();
                writer.WriteValue(tag.Name);
                if (tag.Value != null)
                {
                    writer.WriteValue(tag.Value);
                }
                writer.WriteEndArray();
            }
            writer.WriteEndArray();

            return  sw.ToString();
        }
        
    }

    /// <summary>
    /// Deserializes the specified JSON text into a collection of data sample tags.
    /// </summary>
    /// <param name="tags">The JSON text to deserialize.</param>
    /// <param name="tagCollection">The collection of data sample tags resulted from the deserialization.</param>
    internal static void Deserialize(string tags, DataSampleTagCollectionBuilder tagCollection)
    {
        // Reads back the layout written by Serialize; a blank text is rejected, so callers skip
        // null columns.
        ValidationHelper.IsNotNullOrWhiteSpace(tags, nameof(tags));
        ValidationHelper.IsNotNull(tagCollection, nameof(tagCollection));

        using(StringReader sr = new StringReader(tags))
        {
            using (JsonTextReader reader = new JsonTextReader(sr))
            {
                // The first Read moves onto the outer array and the second onto the first tag
                // array, or onto the outer end when the list is empty.
                reader.Read();
                reader.Read();
                while (reader.TokenType == JsonToken.StartArray)
                {
                    // The first ReadAsString reads the name; the second reads the value or, for a
                    // tag with a name only, lands on EndArray and gives null.
                    tagCollection.Add(reader.ReadAsString(), reader.ReadAsString());
                    // When a value was read, one more Read moves onto the tag's EndArray, so both
                    // tag forms end in the same spot before moving to the next tag.
                    if (reader.TokenType != JsonToken.EndArray)
                    {
                        reader.Read();
                    }
                    reader.Read();
                }
            }
        }
        
    }
}
