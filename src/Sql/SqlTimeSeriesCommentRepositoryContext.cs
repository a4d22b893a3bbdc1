/*
 * Entity Framework Core context for SQL Server that maps comments and their links to data sample
 * times. The comment repository opens one per call with its connection string, and uses Comments
 * and DataSamplesComments for its reads and writes.
 */
using System;

using Microsoft.EntityFrameworkCore;

namespace FendaVia.Em2s.TimeSeries.Sql;

internal sealed class SqlTimeSeriesCommentRepositoryContext
	: DbContext
{
	private readonly string connectionString;
  
	public SqlTimeSeriesCommentRepositoryContext(String connectionString)
	{
		ValidationHelper.IsNotNullOrWhiteSpace(connectionString, nameof(connectionString));

		this.connectionString = connectionString;
	}

	public DbSet<DataSampleCommentDatabase> Comments => Set<DataSampleCommentDatabase>();

	public DbSet<TimeSeriesInstanceDataSampleCommentDatabase> DataSamplesComments => Set<TimeSeriesInstanceDataSampleCommentDatabase>();

	protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
	{
		optionsBuilder.UseSqlServer(connectionString);
	}

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<DataSampleCommentDatabase>().ToTable("DataSampleComment");

		modelBuilder.Entity<TimeSeriesInstanceDataSampleCommentDatabase>().ToTable("TimeSeriesInstanceDataSampleComment", tb =>
		{
			// Declaring the triggers makes EF Core save without the OUTPUT clause, which SQL
			// Server rejects on tables that have triggers.
			tb.HasTrigger("TR_TimeSeriesInstanceDataSampleComment_AfterDelete");
			tb.HasTrigger("TR_TimeSeriesInstanceDataSampleComment_BeforeInsert");
		});

		modelBuilder.Entity<TimeSeriesInstanceDatabase>()
			.Property(p => p.Id).IsRequired().UseIdentityColumn(1, 1);

		// CreateAsync reads this generated Id back after its first save and uses it for the link
		// rows.
		modelBuilder.Entity<DataSampleCommentDatabase>()
			.Property(p => p.Id).IsRequired().UseIdentityColumn(1, 1);

		modelBuilder.Entity<DataSampleCommentDatabase>().Property(p => p.CreatedDateTime)
			.HasConversion<DateTime>(new DateTimeToUtcConverter());

		modelBuilder.Entity<DataSampleCommentDatabase>().Property(p => p.UpdatedDateTime)
			.HasConversion<DateTime>(new DateTimeToUtcConverter());

		// The composite key allows one link per comment, instance and time. It also lets
		// DeleteAsync remove rows by building entities from these three values, without loading
		// them first.
		modelBuilder.Entity<TimeSeriesInstanceDataSampleCommentDatabase>().HasKey(sc => new { sc.CommentId, sc.InstanceId, sc.Time });
	}
}
