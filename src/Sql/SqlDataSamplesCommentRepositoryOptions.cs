using FendaVia.Em2s.TimeSeries.CommentManagement;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Options for <see cref="SqlDataSamplesCommentRepository"/>.
/// </summary>
public sealed class SqlDataSamplesCommentRepositoryOptions
	: DataSamplesCommentRepositoryOptions
{

}
