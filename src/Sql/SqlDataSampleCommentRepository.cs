using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Common;
using System.Linq;
using System.Runtime.Serialization;
using System.Security;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Options;

namespace FendaVia.Em2s.TimeSeries.Sql;

/// <summary>
/// Data base model of a data samples comment.
/// </summary>
internal sealed class DataSampleCommentDatabase
	: IDataSamplesCommentPersistence
{
	public int Id { get; set; }
	public String Type { get; set; }
	public String Message { get; set; }
	public String CreatedBy { get; set; }
	public DateTime CreatedDateTime { get; set; }
	public String UpdatedBy { get; set; }
	public DateTime UpdatedDateTime { get; set; }
}

/// <summary>
/// Data base model of a time series instance.
/// </summary>
internal sealed class TimeSeriesInstanceDatabase
{
	public int Id { get; set; }
	public int TimeSeriesId { get; set; }
	public int ContainerId { get; set; }
	public int InstanceId { get; set; }

	public DateTime Time { get; set; }
}

/// <summary>
/// Data base model of timeseries instances data samples comment.
/// </summary>
internal sealed class TimeSeriesInstanceDataSampleCommentDatabase
{
	/// <summary>
	/// The backing field may hold an Unspecified kind when EF Core materializes it, so the getter
	/// stamps it as UTC.
	/// </summary>
	private DateTime time;
	public int CommentId { get; set; }
	public DataSampleCommentDatabase Comment { get; set; }
	public int InstanceId { get; set; }
	public TimeSeriesInstanceDatabase Instance { get; set; }
	public DateTime Time
	{
		get => DateTime.SpecifyKind(time, DateTimeKind.Utc);
		set 
		{
			// Times must be UTC with no milliseconds because they are part of the composite key
			// and must match stored sample times exactly.
			ValidationHelper.IsUtcDateTime(value, nameof(value));
			ValidationHelper.HasNoMillisecond(value, nameof(value));

			time = value;
		}
	}
}

/// <summary>
/// Exception related to the non-existence of a data samples comment.
/// </summary>
[Serializable]
public class DataSamplesCommentNotFoundException : Exception
{
	/// <summary>
	///  Create a <see cref="DataSamplesCommentNotFoundException"/> instance.
	/// </summary>
	public DataSamplesCommentNotFoundException()
		: base()
	{

	}
	/// <summary>
	///  Create a <see cref="DataSamplesCommentNotFoundException"/> instance.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	public DataSamplesCommentNotFoundException(String message)
		: base(message)
	{

	}

	/// <summary>
	/// Create a <see cref="DataSamplesCommentNotFoundException"/> instance.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	/// <param name="inner">The exception that is the cause of the current exception. If not null, the current exception is raised in a try/catch block that handles the inner exception.</param>
	public DataSamplesCommentNotFoundException(String message, Exception inner)
		: base(message, inner)
	{

	}

	/// <summary>
	/// Create a <see cref="DataSamplesCommentNotFoundException"/> instance from serialized data.
	/// </summary>
	/// <param name="info">The object that holds the serialized object data.</param>
	/// <param name="context">The contextual information about the source or destination.</param>
	[SecuritySafeCritical]
	protected DataSamplesCommentNotFoundException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{

	}
}

/// <summary>
/// Exception related to the linking of comments with non-existent data samples.
/// </summary>
[Serializable]
public class NoDataSampleToLinkForCommentException : Exception
{
	/// <summary>
	///  Create a <see cref="NoDataSampleToLinkForCommentException"/> instance.
	/// </summary>
	public NoDataSampleToLinkForCommentException()
		: base()
	{

	}
	
	/// <summary>
	///  Create a <see cref="NoDataSampleToLinkForCommentException"/> instance.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	public NoDataSampleToLinkForCommentException(String message)
		: base(message)
	{

	}

	/// <summary>
	/// Create a <see cref="NoDataSampleToLinkForCommentException"/> instance.
	/// </summary>
	/// <param name="message">A message that describes the error.</param>
	/// <param name="inner">The exception that is the cause of the current exception. If not null, the current exception is raised in a try/catch block that handles the inner exception.</param>
	public NoDataSampleToLinkForCommentException(String message, Exception inner)
		: base(message, inner)
	{

	}

	/// <summary>
	/// Create a <see cref="NoDataSampleToLinkForCommentException"/> instance from serialized data.
	/// </summary>
	/// <param name="info">The object that holds the serialized object data.</param>
	/// <param name="context">The contextual information about the source or destination.</param>
	[SecuritySafeCritical]
	protected NoDataSampleToLinkForCommentException(SerializationInfo info, StreamingContext context)
		: base(info, context)
	{

	}
}

/// <summary>
/// Sql implementation of <see cref="IDataSamplesCommentRepository"/>.
/// </summary>
public sealed class SqlDataSamplesCommentRepository
	: IDataSamplesCommentRepository
{
	private readonly IOptions<SqlDataSamplesCommentRepositoryOptions> options;
	private readonly SqlTimeSeriesInstanceRepository instanceRepository;

	/// <summary>
	/// Creates a <see cref="SqlDataSamplesCommentRepository"/> instance.
	/// </summary>
	/// <param name="options"><see cref="SqlDataSamplesCommentRepositoryOptions"/>.</param>
	public SqlDataSamplesCommentRepository(
		IOptions<SqlDataSamplesCommentRepositoryOptions> options)
	{
		ValidationHelper.IsNotNull(options, nameof(options));

		this.options = options;

		if (String.IsNullOrWhiteSpace(this.options.Value.ConnectionString))
		{
			throw new InvalidOperationException(
				StringHelper.FormatCurrentCulture(
					SqlTimeSeriesResources.NoConnectionString,
					this.GetType().Name));
		}

		// The instance lookup always uses the Double table set, whatever the value type of the
		// series being commented.
		this.instanceRepository = new SqlTimeSeriesInstanceRepository(
			SqlClientFactory.Instance,
			SqlDataSampleTableSetDescription.Double.DataSamples,
			options.Value.ConnectionString);

		// Runs after the connection string check so the version check never sees an empty string.
		SqlTimeSeriesRepositoryDatabase.CheckRequiredDatabaseVersion(
				SqlClientFactory.Instance,
				options.Value.ConnectionString,
				this);
	}

	/// <inheritdoc/>
	public async Task<Int32> CreateAsync(
		TimeSeriesDataContainer dataContainer,
		ITimeSeries timeSeries,
		IDataSamplesCommentCreationPersistence commentCreationPersistance,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(commentCreationPersistance, nameof(commentCreationPersistance));

		// A comment must link to at least one sample time; an empty list is rejected before any
		// database work.
		if (commentCreationPersistance.Times.Count == 0)
		{
			throw new NoDataSampleToLinkForCommentException(
				SqlTimeSeriesResources.NoDataSampleToLinkForCommentException);
		}
		using (var context = new SqlTimeSeriesCommentRepositoryContext(this.options.Value.ConnectionString))
		{
			// Resolved before anything is added, so a failing lookup leaves no orphan comment row.
			var timeSeriesInstance= await this.instanceRepository.GetAsync(
				dataContainer,
				timeSeries.Id,
				cancellationToken)
				.ConfigureAwait(false);

			EntityEntry<DataSampleCommentDatabase> insertedComment = await context.Comments.AddAsync(
				new DataSampleCommentDatabase
				{
					Message = commentCreationPersistance.Message,
					Type = commentCreationPersistance.Type,
					CreatedBy = commentCreationPersistance.CreatedBy,
					UpdatedBy = commentCreationPersistance.UpdatedBy,
					CreatedDateTime = commentCreationPersistance.CreatedDateTime,
					UpdatedDateTime = commentCreationPersistance.UpdatedDateTime,
				},
				cancellationToken)
				.ConfigureAwait(false);

			// The first save is needed so the identity column assigns the comment Id used by the
			// link rows below. Both saves share one transaction, so a comment is never left
			// without its links.
			using var transaction = await context.Database.BeginTransactionAsync(cancellationToken)
				.ConfigureAwait(false);
			await context.SaveChangesAsync(cancellationToken)
				   .ConfigureAwait(false);

			// The Time setter rejects non-UTC or millisecond-bearing times, which throws during
			// AddRangeAsync and rolls the saved comment row back.
			var comments = commentCreationPersistance.Times.Select(t => new TimeSeriesInstanceDataSampleCommentDatabase
			{
				Time = t,
				InstanceId = timeSeriesInstance.Id,
				CommentId = insertedComment.Entity.Id
			});

			await context.DataSamplesComments.AddRangeAsync(comments, cancellationToken).ConfigureAwait(false);

			await context.SaveChangesAsync(cancellationToken)
				.ConfigureAwait(false);
			await transaction.CommitAsync(cancellationToken)
				.ConfigureAwait(false);

			// Returns the identity value assigned by the database at the first save.
			return insertedComment.Entity.Id;
		}
	}

	/// <inheritdoc/>
	public async Task DeleteAsync(
		TimeSeriesDataContainer dataContainer,
		ITimeSeries timeSeries,
		DataSamplesCommentDeletion dataSampleCommentDeletionCriteria,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(dataSampleCommentDeletionCriteria, nameof(dataSampleCommentDeletionCriteria));


		using (var context = new SqlTimeSeriesCommentRepositoryContext(this.options.Value.ConnectionString))
		{
			var timeSeriesInstance = await this.instanceRepository.GetAsync(
				dataContainer,
				timeSeries.Id,
				cancellationToken)
				.ConfigureAwait(false);

			// Builds key-only stubs instead of loading rows; RemoveRange deletes by the composite
			// key of comment Id, instance Id and time.
			var dataSamplesComments = dataSampleCommentDeletionCriteria.Times.Select(t => 
				new TimeSeriesInstanceDataSampleCommentDatabase 
				{ 
					Time = t, 
					InstanceId = timeSeriesInstance.Id, 
					CommentId = dataSampleCommentDeletionCriteria.Id 
				});

			// If a stub matches no row, SaveChangesAsync fails on the expected single affected row
			// rather than skipping it.
			context.DataSamplesComments.RemoveRange(dataSamplesComments);

			await context.SaveChangesAsync(cancellationToken)
				.ConfigureAwait(false);
		}
	}

	/// <inheritdoc/>
	public async Task<IReadOnlyCollection<IDataSamplesCommentTimePersistence>> FindAsync(
		TimeSeriesDataContainer dataContainer,
		ITimeSeries timeSeries,
		DataSamplesCommentCriteria criteria,
		CancellationToken cancellationToken = default)
	{
		ValidationHelper.IsNotNull(dataContainer, nameof(dataContainer));
		ValidationHelper.IsNotNull(timeSeries, nameof(timeSeries));
		ValidationHelper.IsNotNull(criteria, nameof(criteria));

		using (var context = new SqlTimeSeriesCommentRepositoryContext(this.options.Value.ConnectionString))
		{
			var timeSeriesInstance = await this.instanceRepository.GetAsync(
				dataContainer,
				timeSeries.Id,
				cancellationToken)
				.ConfigureAwait(false);

			// Three cases: a given Id matches only that comment; without an Id an interval filters
			// by time; with neither bound set, every comment on the instance is returned.
			var dataSamplesCommentDatabase = await context.DataSamplesComments
				.Include(c => c.Comment)
				.Where(
					 c => c.InstanceId == timeSeriesInstance.Id
					 &&
					 ((criteria.Id != null && criteria.Id == c.CommentId)
					 ||
					 (criteria.Id == null && (criteria.IntervalTime.Start <= c.Time) && (criteria.IntervalTime.End >= c.Time))
					 ||
					 (criteria.Id == null && criteria.IntervalTime.Start == null && criteria.IntervalTime.End == null))).ToListAsync(cancellationToken)
				.ConfigureAwait(false);

			// Shares one comment object among all times it is linked to, so a comment on several
			// samples appears as the same instance in each group.
			var comments = new Dictionary<int, IDataSamplesCommentPersistence>();

			// One entry per distinct sample time, each listing every comment linked to that time.
			return new ReadOnlyCollection<IDataSamplesCommentTimePersistence>(dataSamplesCommentDatabase.GroupBy(c => c.Time).Select(d =>
				 new DataSamplesCommentTimePersistence(d.Key, new ReadOnlyCollection<IDataSamplesCommentPersistence>(d.Select(c =>
						{
							if (!comments.ContainsKey(c.CommentId))
							{
								comments.Add(c.CommentId, c.Comment);
							}
							return comments[c.CommentId];
						}).ToArray()))).ToArray());
		}
	}

	/// <inheritdoc/>
	public async Task UpdateAsync(
	   IDataSamplesCommentPersistence dataSamplesCommentUpdates,
	   CancellationToken cancellationToken = default)
	{

		ValidationHelper.IsNotNull(dataSamplesCommentUpdates, nameof(dataSamplesCommentUpdates));

		using (var context = new SqlTimeSeriesCommentRepositoryContext(this.options.Value.ConnectionString))
		{
			// A missing Id throws instead of silently creating a new comment.
			var comment = await context.Comments.FindAsync(
				[dataSamplesCommentUpdates.Id],
				cancellationToken)
				.ConfigureAwait(false); 

			if (comment is null)
			{ 
				throw new DataSamplesCommentNotFoundException(
					StringHelper.FormatCurrentCulture(
						SqlTimeSeriesResources.DataSamplesCommentNotFoundException,
						dataSamplesCommentUpdates.Id));
			}

			comment.Message = dataSamplesCommentUpdates.Message;
			comment.Type = dataSamplesCommentUpdates.Type;
			// Creation fields are left untouched; only message, type and update stamp change.
			comment.UpdatedBy = dataSamplesCommentUpdates.UpdatedBy;
			comment.UpdatedDateTime = dataSamplesCommentUpdates.UpdatedDateTime;

			await context.SaveChangesAsync(cancellationToken)
				.ConfigureAwait(false);
		}
	}
	private class DataSamplesCommentTimePersistence
		: IDataSamplesCommentTimePersistence
	{
		private readonly ReadOnlyCollection<IDataSamplesCommentPersistence> comments;
		private readonly DateTime time;

		public DataSamplesCommentTimePersistence(DateTime time
			, ReadOnlyCollection<IDataSamplesCommentPersistence> comments)
		{
			// Repeats the UTC and no-millisecond rules on the grouped key, which come from the
			// Time getter and so are already UTC.
			ValidationHelper.IsNotNull(time, nameof(time));
			ValidationHelper.IsUtcDateTime(time, nameof(time));
			ValidationHelper.HasNoMillisecond(time, nameof(time));

			this.time = time;
			this.comments = comments;
		}

		public ReadOnlyCollection<IDataSamplesCommentPersistence> Comments => comments;
		public DateTime Time => time;
	}
}
