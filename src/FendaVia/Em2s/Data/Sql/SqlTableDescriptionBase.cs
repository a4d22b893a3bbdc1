namespace FendaVia.Em2s.Data.Sql;

/// <summary>
/// The base of the descriptions of SQL tables.
/// </summary>
public abstract class SqlTableDescriptionBase
{
}
