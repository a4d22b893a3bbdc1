namespace FendaVia.Em2s.TimeSeries.CommentManagement;

/// <summary>
/// The options of a data samples comment repository.
/// </summary>
public class DataSamplesCommentRepositoryOptions
{
    /// <summary>Gets or sets the database connection string.</summary>
    public string? ConnectionString { get; set; }
}
