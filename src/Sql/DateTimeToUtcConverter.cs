using System;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace FendaVia.Em2s.TimeSeries.Sql
{
    /// <summary>
    /// Converter to convert a <see cref="DateTime" /> value to UTC when reading and writing to
    /// and from the database.
    /// </summary>
    /// <remarks>
    /// Use of this type is required for <see cref="DateTime" /> database properties if the value
    /// is not read from an identifying relationship.
    /// </remarks>
    public class DateTimeToUtcConverter : ValueConverter<DateTime, DateTime>
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="DateTimeToUtcConverter"/> class.
        /// </summary>
        /// <param name="mappingHints">
        /// A <see cref="ConverterMappingHints"/> object that represents hints that can be used by
        /// database providers.
        /// </param>
        public DateTimeToUtcConverter(ConverterMappingHints? mappingHints = null)
            : base(convertedDate => convertedDate.Kind == DateTimeKind.Local ? convertedDate.ToUniversalTime() : convertedDate,
                providedDate => DateTime.SpecifyKind(providedDate, DateTimeKind.Utc), 
                mappingHints)
        {                
        }

    }
}
