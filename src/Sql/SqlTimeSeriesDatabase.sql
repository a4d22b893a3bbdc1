-- The schema of the SQL time series repositories. Batches are separated by GO lines.

CREATE TABLE [DatabaseVersion] (
    [ApplicationName] NVARCHAR(128) NOT NULL,
    [Version] NVARCHAR(32) NOT NULL,
    CONSTRAINT [PK_DatabaseVersion] PRIMARY KEY CLUSTERED ([ApplicationName])
);
GO

INSERT INTO [DatabaseVersion] ([ApplicationName], [Version]) VALUES (N'Em2sSqlTimeSeriesRepository', N'1.0');
GO

CREATE TABLE [TimeSeriesDataContainer] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [Name] NVARCHAR(256) NOT NULL,
    CONSTRAINT [PK_TimeSeriesDataContainer] PRIMARY KEY CLUSTERED ([Id])
);
GO

CREATE TABLE [TimeSeriesInstance] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [TimeSeriesId] UNIQUEIDENTIFIER NOT NULL,
    [DataContainerId] INT NOT NULL,
    [LastComputeTime] DATETIME2 NULL,
    [LockTime] DATETIME2 NULL,
    CONSTRAINT [PK_TimeSeriesInstance] PRIMARY KEY CLUSTERED ([Id]),
    CONSTRAINT [UQ_TimeSeriesInstance] UNIQUE ([DataContainerId], [TimeSeriesId])
);
GO

CREATE TABLE [DataSampleComment] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [Type] NVARCHAR(MAX) NULL,
    [Message] NVARCHAR(MAX) NULL,
    [CreatedBy] NVARCHAR(MAX) NULL,
    [CreatedDateTime] DATETIME2 NOT NULL,
    [UpdatedBy] NVARCHAR(MAX) NULL,
    [UpdatedDateTime] DATETIME2 NOT NULL,
    CONSTRAINT [PK_DataSampleComment] PRIMARY KEY CLUSTERED ([Id])
);
GO

CREATE TABLE [TimeSeriesInstanceDataSampleComment] (
    [CommentId] INT NOT NULL,
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    CONSTRAINT [PK_TimeSeriesInstanceDataSampleComment] PRIMARY KEY CLUSTERED ([CommentId], [InstanceId], [Time])
);
GO

CREATE TABLE [TimeSeriesDataSampleDouble] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesDataSampleDouble] PRIMARY KEY CLUSTERED ([InstanceId], [Time])
);
GO

CREATE TABLE [TimeSeriesDataSampleStatusRecordDouble] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesDataSampleStatusRecordDouble] PRIMARY KEY CLUSTERED ([InstanceId], [Time], [Status])
);
GO

CREATE TABLE [TimeSeriesDataSampleHistoryDouble] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL
);
GO

CREATE INDEX [IX_TimeSeriesDataSampleHistoryDouble] ON [TimeSeriesDataSampleHistoryDouble] ([InstanceId], [Time], [UpdatedTime]);
GO

CREATE TABLE [TimeSeriesForecastDouble] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    CONSTRAINT [PK_TimeSeriesForecastDouble] PRIMARY KEY CLUSTERED ([Id]),
    CONSTRAINT [UQ_TimeSeriesForecastDouble] UNIQUE ([InstanceId], [Time])
);
GO

CREATE TABLE [TimeSeriesForecastDataSampleDouble] (
    [ForecastId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesForecastDataSampleDouble] PRIMARY KEY CLUSTERED ([ForecastId], [Time])
);
GO

CREATE TABLE [TimeSeriesForecastDataSampleStatusRecordDouble] (
    [ForecastId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesForecastDataSampleStatusRecordDouble] PRIMARY KEY CLUSTERED ([ForecastId], [Time], [Status])
);
GO

CREATE TYPE [DataSampleDoubleTableType] AS TABLE (
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] FLOAT NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL
);
GO

CREATE PROCEDURE [AddDataSampleDouble]
    @instanceId INT,
    @dataSamples [DataSampleDoubleTableType] READONLY,
    @doNotReturnSavedSamplesParameter BIT
AS
BEGIN
    SET NOCOUNT ON;

    -- Each incoming sample replaces the record of its own status at its time.
    DELETE FROM [TimeSeriesDataSampleStatusRecordDouble]
    WHERE [InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesDataSampleStatusRecordDouble].[Time] AND [d].[Status] = [TimeSeriesDataSampleStatusRecordDouble].[Status]);

    INSERT INTO [TimeSeriesDataSampleStatusRecordDouble] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT @instanceId, [d].[Time], [d].[UpdatedTime], [d].[Status], [d].[Value], [d].[Quality], [d].[IsIgnored], [d].[IsValid], [d].[Tags]
    FROM @dataSamples AS [d];

    -- The current sample of each touched time becomes its record of highest status.
    DELETE FROM [TimeSeriesDataSampleDouble]
    WHERE [InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesDataSampleDouble].[Time]);

    INSERT INTO [TimeSeriesDataSampleDouble] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], [r].[UpdatedTime], [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordDouble] AS [r]
    WHERE [r].[InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordDouble] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);

    -- A new current version goes to the history.
    INSERT INTO [TimeSeriesDataSampleHistoryDouble] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [c].[InstanceId], [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], [c].[IsIgnored], [c].[IsValid], [c].[Tags]
    FROM [TimeSeriesDataSampleDouble] AS [c]
    WHERE [c].[InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesDataSampleHistoryDouble] AS [h] WHERE [h].[InstanceId] = [c].[InstanceId] AND [h].[Time] = [c].[Time] AND [h].[UpdatedTime] = [c].[UpdatedTime] AND [h].[Status] = [c].[Status]);

    -- Unless told not to, the current samples of the touched times come back with all their records.
    SELECT [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], ISNULL([c].[IsIgnored], CAST(0 AS BIT)) AS [IsIgnored], [c].[IsValid], [c].[Tags],
        [r].[UpdatedTime] AS [StatusRecordUpdatedTime], [r].[Status] AS [StatusRecordStatus], [r].[Value] AS [StatusRecordValue], [r].[Quality] AS [StatusRecordQuality],
        ISNULL([r].[IsIgnored], CAST(0 AS BIT)) AS [StatusRecordIsIgnored], [r].[IsValid] AS [StatusRecordIsValid], [r].[Tags] AS [StatusRecordTags]
    FROM [TimeSeriesDataSampleDouble] AS [c]
    INNER JOIN [TimeSeriesDataSampleStatusRecordDouble] AS [r] ON [r].[InstanceId] = [c].[InstanceId] AND [r].[Time] = [c].[Time]
    WHERE [c].[InstanceId] = @instanceId
        AND @doNotReturnSavedSamplesParameter = CAST(0 AS BIT)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
    ORDER BY [c].[Time];
END
GO

CREATE PROCEDURE [DeleteDataSampleRecordsDouble]
    @instanceId INT,
    @startTime DATETIME2 = NULL,
    @endTime DATETIME2 = NULL,
    @status TINYINT,
    @newUpdatedTime DATETIME2
AS
BEGIN
    SET NOCOUNT ON;

    -- The records of the status in the interval go; a NULL bound leaves that side open.
    DELETE FROM [TimeSeriesDataSampleStatusRecordDouble]
    WHERE [InstanceId] = @instanceId
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    -- A current sample whose status went falls back to its highest remaining record: a new version.
    INSERT INTO [TimeSeriesDataSampleHistoryDouble] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordDouble] AS [r]
    INNER JOIN [TimeSeriesDataSampleDouble] AS [c] ON [c].[InstanceId] = [r].[InstanceId] AND [c].[Time] = [r].[Time]
    WHERE [c].[InstanceId] = @instanceId
        AND [c].[Status] = @status
        AND (@startTime IS NULL OR [c].[Time] >= @startTime) AND (@endTime IS NULL OR [c].[Time] <= @endTime)
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordDouble] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);

    DELETE FROM [TimeSeriesDataSampleDouble]
    WHERE [InstanceId] = @instanceId
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    INSERT INTO [TimeSeriesDataSampleDouble] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordDouble] AS [r]
    WHERE [r].[InstanceId] = @instanceId
        AND (@startTime IS NULL OR [r].[Time] >= @startTime) AND (@endTime IS NULL OR [r].[Time] <= @endTime)
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesDataSampleDouble] AS [c] WHERE [c].[InstanceId] = [r].[InstanceId] AND [c].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordDouble] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);
END
GO

CREATE PROCEDURE [AddForecastDataSampleDouble]
    @instanceId INT,
    @dataSamples [DataSampleDoubleTableType] READONLY,
    @doNotReturnSavedSamplesParameter BIT,
    @forecastTime DATETIME2 = NULL
AS
BEGIN
    SET NOCOUNT ON;

    -- The forecast of the instance at the forecast time is created on its first save.
    INSERT INTO [TimeSeriesForecastDouble] ([InstanceId], [Time])
    SELECT @instanceId, @forecastTime
    WHERE NOT EXISTS (SELECT 1 FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime);
    -- Each incoming sample replaces the record of its own status at its time.
    DELETE FROM [TimeSeriesForecastDataSampleStatusRecordDouble]
    WHERE [ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesForecastDataSampleStatusRecordDouble].[Time] AND [d].[Status] = [TimeSeriesForecastDataSampleStatusRecordDouble].[Status]);

    INSERT INTO [TimeSeriesForecastDataSampleStatusRecordDouble] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime), [d].[Time], [d].[UpdatedTime], [d].[Status], [d].[Value], [d].[Quality], [d].[IsIgnored], [d].[IsValid], [d].[Tags]
    FROM @dataSamples AS [d];

    -- The current sample of each touched time becomes its record of highest status.
    DELETE FROM [TimeSeriesForecastDataSampleDouble]
    WHERE [ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesForecastDataSampleDouble].[Time]);

    INSERT INTO [TimeSeriesForecastDataSampleDouble] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[ForecastId], [r].[Time], [r].[UpdatedTime], [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesForecastDataSampleStatusRecordDouble] AS [r]
    WHERE [r].[ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesForecastDataSampleStatusRecordDouble] AS [m] WHERE [m].[ForecastId] = [r].[ForecastId] AND [m].[Time] = [r].[Time]);

    -- Unless told not to, the current samples of the touched times come back with all their records.
    SELECT [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], ISNULL([c].[IsIgnored], CAST(0 AS BIT)) AS [IsIgnored], [c].[IsValid], [c].[Tags],
        [r].[UpdatedTime] AS [StatusRecordUpdatedTime], [r].[Status] AS [StatusRecordStatus], [r].[Value] AS [StatusRecordValue], [r].[Quality] AS [StatusRecordQuality],
        ISNULL([r].[IsIgnored], CAST(0 AS BIT)) AS [StatusRecordIsIgnored], [r].[IsValid] AS [StatusRecordIsValid], [r].[Tags] AS [StatusRecordTags]
    FROM [TimeSeriesForecastDataSampleDouble] AS [c]
    INNER JOIN [TimeSeriesForecastDataSampleStatusRecordDouble] AS [r] ON [r].[ForecastId] = [c].[ForecastId] AND [r].[Time] = [c].[Time]
    WHERE [c].[ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND @doNotReturnSavedSamplesParameter = CAST(0 AS BIT)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
    ORDER BY [c].[Time];
END
GO

CREATE PROCEDURE [DeleteForecastDataSampleRecordsDouble]
    @instanceId INT,
    @forecastTime DATETIME2 = NULL,
    @startTime DATETIME2 = NULL,
    @endTime DATETIME2 = NULL,
    @status TINYINT,
    @newUpdatedTime DATETIME2
AS
BEGIN
    SET NOCOUNT ON;

    -- The records of the status in the interval go; a NULL bound leaves that side open.
    DELETE FROM [TimeSeriesForecastDataSampleStatusRecordDouble]
    WHERE [ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    DELETE FROM [TimeSeriesForecastDataSampleDouble]
    WHERE [ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    INSERT INTO [TimeSeriesForecastDataSampleDouble] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[ForecastId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesForecastDataSampleStatusRecordDouble] AS [r]
    WHERE [r].[ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastDouble] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND (@startTime IS NULL OR [r].[Time] >= @startTime) AND (@endTime IS NULL OR [r].[Time] <= @endTime)
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesForecastDataSampleDouble] AS [c] WHERE [c].[ForecastId] = [r].[ForecastId] AND [c].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesForecastDataSampleStatusRecordDouble] AS [m] WHERE [m].[ForecastId] = [r].[ForecastId] AND [m].[Time] = [r].[Time]);
END
GO

CREATE TABLE [TimeSeriesDataSampleBinary] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesDataSampleBinary] PRIMARY KEY CLUSTERED ([InstanceId], [Time])
);
GO

CREATE TABLE [TimeSeriesDataSampleStatusRecordBinary] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesDataSampleStatusRecordBinary] PRIMARY KEY CLUSTERED ([InstanceId], [Time], [Status])
);
GO

CREATE TABLE [TimeSeriesDataSampleHistoryBinary] (
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL
);
GO

CREATE INDEX [IX_TimeSeriesDataSampleHistoryBinary] ON [TimeSeriesDataSampleHistoryBinary] ([InstanceId], [Time], [UpdatedTime]);
GO

CREATE TABLE [TimeSeriesForecastBinary] (
    [Id] INT IDENTITY(1, 1) NOT NULL,
    [InstanceId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    CONSTRAINT [PK_TimeSeriesForecastBinary] PRIMARY KEY CLUSTERED ([Id]),
    CONSTRAINT [UQ_TimeSeriesForecastBinary] UNIQUE ([InstanceId], [Time])
);
GO

CREATE TABLE [TimeSeriesForecastDataSampleBinary] (
    [ForecastId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesForecastDataSampleBinary] PRIMARY KEY CLUSTERED ([ForecastId], [Time])
);
GO

CREATE TABLE [TimeSeriesForecastDataSampleStatusRecordBinary] (
    [ForecastId] INT NOT NULL,
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL,
    CONSTRAINT [PK_TimeSeriesForecastDataSampleStatusRecordBinary] PRIMARY KEY CLUSTERED ([ForecastId], [Time], [Status])
);
GO

CREATE TYPE [DataSampleBinaryTableType] AS TABLE (
    [Time] DATETIME2 NOT NULL,
    [UpdatedTime] DATETIME2 NOT NULL,
    [Status] TINYINT NOT NULL,
    [Value] VARBINARY(MAX) NULL,
    [Quality] TINYINT NOT NULL,
    [IsIgnored] BIT NULL,
    [IsValid] BIT NOT NULL,
    [Tags] VARCHAR(MAX) NULL
);
GO

CREATE PROCEDURE [AddDataSampleBinary]
    @instanceId INT,
    @dataSamples [DataSampleBinaryTableType] READONLY,
    @doNotReturnSavedSamplesParameter BIT
AS
BEGIN
    SET NOCOUNT ON;

    -- Each incoming sample replaces the record of its own status at its time.
    DELETE FROM [TimeSeriesDataSampleStatusRecordBinary]
    WHERE [InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesDataSampleStatusRecordBinary].[Time] AND [d].[Status] = [TimeSeriesDataSampleStatusRecordBinary].[Status]);

    INSERT INTO [TimeSeriesDataSampleStatusRecordBinary] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT @instanceId, [d].[Time], [d].[UpdatedTime], [d].[Status], [d].[Value], [d].[Quality], [d].[IsIgnored], [d].[IsValid], [d].[Tags]
    FROM @dataSamples AS [d];

    -- The current sample of each touched time becomes its record of highest status.
    DELETE FROM [TimeSeriesDataSampleBinary]
    WHERE [InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesDataSampleBinary].[Time]);

    INSERT INTO [TimeSeriesDataSampleBinary] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], [r].[UpdatedTime], [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordBinary] AS [r]
    WHERE [r].[InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordBinary] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);

    -- A new current version goes to the history.
    INSERT INTO [TimeSeriesDataSampleHistoryBinary] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [c].[InstanceId], [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], [c].[IsIgnored], [c].[IsValid], [c].[Tags]
    FROM [TimeSeriesDataSampleBinary] AS [c]
    WHERE [c].[InstanceId] = @instanceId
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesDataSampleHistoryBinary] AS [h] WHERE [h].[InstanceId] = [c].[InstanceId] AND [h].[Time] = [c].[Time] AND [h].[UpdatedTime] = [c].[UpdatedTime] AND [h].[Status] = [c].[Status]);

    -- Unless told not to, the current samples of the touched times come back with all their records.
    SELECT [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], ISNULL([c].[IsIgnored], CAST(0 AS BIT)) AS [IsIgnored], [c].[IsValid], [c].[Tags],
        [r].[UpdatedTime] AS [StatusRecordUpdatedTime], [r].[Status] AS [StatusRecordStatus], [r].[Value] AS [StatusRecordValue], [r].[Quality] AS [StatusRecordQuality],
        ISNULL([r].[IsIgnored], CAST(0 AS BIT)) AS [StatusRecordIsIgnored], [r].[IsValid] AS [StatusRecordIsValid], [r].[Tags] AS [StatusRecordTags]
    FROM [TimeSeriesDataSampleBinary] AS [c]
    INNER JOIN [TimeSeriesDataSampleStatusRecordBinary] AS [r] ON [r].[InstanceId] = [c].[InstanceId] AND [r].[Time] = [c].[Time]
    WHERE [c].[InstanceId] = @instanceId
        AND @doNotReturnSavedSamplesParameter = CAST(0 AS BIT)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
    ORDER BY [c].[Time];
END
GO

CREATE PROCEDURE [DeleteDataSampleRecordsBinary]
    @instanceId INT,
    @startTime DATETIME2 = NULL,
    @endTime DATETIME2 = NULL,
    @status TINYINT,
    @newUpdatedTime DATETIME2
AS
BEGIN
    SET NOCOUNT ON;

    -- The records of the status in the interval go; a NULL bound leaves that side open.
    DELETE FROM [TimeSeriesDataSampleStatusRecordBinary]
    WHERE [InstanceId] = @instanceId
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    -- A current sample whose status went falls back to its highest remaining record: a new version.
    INSERT INTO [TimeSeriesDataSampleHistoryBinary] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordBinary] AS [r]
    INNER JOIN [TimeSeriesDataSampleBinary] AS [c] ON [c].[InstanceId] = [r].[InstanceId] AND [c].[Time] = [r].[Time]
    WHERE [c].[InstanceId] = @instanceId
        AND [c].[Status] = @status
        AND (@startTime IS NULL OR [c].[Time] >= @startTime) AND (@endTime IS NULL OR [c].[Time] <= @endTime)
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordBinary] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);

    DELETE FROM [TimeSeriesDataSampleBinary]
    WHERE [InstanceId] = @instanceId
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    INSERT INTO [TimeSeriesDataSampleBinary] ([InstanceId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[InstanceId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesDataSampleStatusRecordBinary] AS [r]
    WHERE [r].[InstanceId] = @instanceId
        AND (@startTime IS NULL OR [r].[Time] >= @startTime) AND (@endTime IS NULL OR [r].[Time] <= @endTime)
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesDataSampleBinary] AS [c] WHERE [c].[InstanceId] = [r].[InstanceId] AND [c].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesDataSampleStatusRecordBinary] AS [m] WHERE [m].[InstanceId] = [r].[InstanceId] AND [m].[Time] = [r].[Time]);
END
GO

CREATE PROCEDURE [AddForecastDataSampleBinary]
    @instanceId INT,
    @dataSamples [DataSampleBinaryTableType] READONLY,
    @doNotReturnSavedSamplesParameter BIT,
    @forecastTime DATETIME2 = NULL
AS
BEGIN
    SET NOCOUNT ON;

    -- The forecast of the instance at the forecast time is created on its first save.
    INSERT INTO [TimeSeriesForecastBinary] ([InstanceId], [Time])
    SELECT @instanceId, @forecastTime
    WHERE NOT EXISTS (SELECT 1 FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime);
    -- Each incoming sample replaces the record of its own status at its time.
    DELETE FROM [TimeSeriesForecastDataSampleStatusRecordBinary]
    WHERE [ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesForecastDataSampleStatusRecordBinary].[Time] AND [d].[Status] = [TimeSeriesForecastDataSampleStatusRecordBinary].[Status]);

    INSERT INTO [TimeSeriesForecastDataSampleStatusRecordBinary] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime), [d].[Time], [d].[UpdatedTime], [d].[Status], [d].[Value], [d].[Quality], [d].[IsIgnored], [d].[IsValid], [d].[Tags]
    FROM @dataSamples AS [d];

    -- The current sample of each touched time becomes its record of highest status.
    DELETE FROM [TimeSeriesForecastDataSampleBinary]
    WHERE [ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [TimeSeriesForecastDataSampleBinary].[Time]);

    INSERT INTO [TimeSeriesForecastDataSampleBinary] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[ForecastId], [r].[Time], [r].[UpdatedTime], [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesForecastDataSampleStatusRecordBinary] AS [r]
    WHERE [r].[ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesForecastDataSampleStatusRecordBinary] AS [m] WHERE [m].[ForecastId] = [r].[ForecastId] AND [m].[Time] = [r].[Time]);

    -- Unless told not to, the current samples of the touched times come back with all their records.
    SELECT [c].[Time], [c].[UpdatedTime], [c].[Status], [c].[Value], [c].[Quality], ISNULL([c].[IsIgnored], CAST(0 AS BIT)) AS [IsIgnored], [c].[IsValid], [c].[Tags],
        [r].[UpdatedTime] AS [StatusRecordUpdatedTime], [r].[Status] AS [StatusRecordStatus], [r].[Value] AS [StatusRecordValue], [r].[Quality] AS [StatusRecordQuality],
        ISNULL([r].[IsIgnored], CAST(0 AS BIT)) AS [StatusRecordIsIgnored], [r].[IsValid] AS [StatusRecordIsValid], [r].[Tags] AS [StatusRecordTags]
    FROM [TimeSeriesForecastDataSampleBinary] AS [c]
    INNER JOIN [TimeSeriesForecastDataSampleStatusRecordBinary] AS [r] ON [r].[ForecastId] = [c].[ForecastId] AND [r].[Time] = [c].[Time]
    WHERE [c].[ForecastId] = (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND [f].[Time] = @forecastTime)
        AND @doNotReturnSavedSamplesParameter = CAST(0 AS BIT)
        AND EXISTS (SELECT 1 FROM @dataSamples AS [d] WHERE [d].[Time] = [c].[Time])
    ORDER BY [c].[Time];
END
GO

CREATE PROCEDURE [DeleteForecastDataSampleRecordsBinary]
    @instanceId INT,
    @forecastTime DATETIME2 = NULL,
    @startTime DATETIME2 = NULL,
    @endTime DATETIME2 = NULL,
    @status TINYINT,
    @newUpdatedTime DATETIME2
AS
BEGIN
    SET NOCOUNT ON;

    -- The records of the status in the interval go; a NULL bound leaves that side open.
    DELETE FROM [TimeSeriesForecastDataSampleStatusRecordBinary]
    WHERE [ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    DELETE FROM [TimeSeriesForecastDataSampleBinary]
    WHERE [ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND [Status] = @status
        AND (@startTime IS NULL OR [Time] >= @startTime) AND (@endTime IS NULL OR [Time] <= @endTime);

    INSERT INTO [TimeSeriesForecastDataSampleBinary] ([ForecastId], [Time], [UpdatedTime], [Status], [Value], [Quality], [IsIgnored], [IsValid], [Tags])
    SELECT [r].[ForecastId], [r].[Time], @newUpdatedTime, [r].[Status], [r].[Value], [r].[Quality], [r].[IsIgnored], [r].[IsValid], [r].[Tags]
    FROM [TimeSeriesForecastDataSampleStatusRecordBinary] AS [r]
    WHERE [r].[ForecastId] IN (SELECT [f].[Id] FROM [TimeSeriesForecastBinary] AS [f] WHERE [f].[InstanceId] = @instanceId AND (@forecastTime IS NULL OR [f].[Time] = @forecastTime))
        AND (@startTime IS NULL OR [r].[Time] >= @startTime) AND (@endTime IS NULL OR [r].[Time] <= @endTime)
        AND NOT EXISTS (SELECT 1 FROM [TimeSeriesForecastDataSampleBinary] AS [c] WHERE [c].[ForecastId] = [r].[ForecastId] AND [c].[Time] = [r].[Time])
        AND [r].[Status] = (SELECT MAX([m].[Status]) FROM [TimeSeriesForecastDataSampleStatusRecordBinary] AS [m] WHERE [m].[ForecastId] = [r].[ForecastId] AND [m].[Time] = [r].[Time]);
END
GO
