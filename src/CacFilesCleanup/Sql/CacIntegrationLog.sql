-- The log table and the procedure that Log's database target calls for every log event.
CREATE TABLE dbo.CacIntegrationLog
(
    Id BIGINT IDENTITY(1,1) NOT NULL PRIMARY KEY,
    LogDate DATETIME2 NOT NULL DEFAULT SYSDATETIME(),
    CorrelationId NVARCHAR(100) NULL,
    ClientId NVARCHAR(100) NULL,
    ChartNavId NVARCHAR(100) NULL,
    ProjectId NVARCHAR(100) NULL,
    Application NVARCHAR(256) NULL,
    LogLevel NVARCHAR(20) NULL,
    Message NVARCHAR(MAX) NULL,
    HostName NVARCHAR(256) NULL,
    StackTrace NVARCHAR(MAX) NULL
);
GO

CREATE PROCEDURE dbo.CacIntegrationLog_Insert
    @CorrelationId NVARCHAR(100),
    @ClientId NVARCHAR(100),
    @ChartNavId NVARCHAR(100),
    @ProjectId NVARCHAR(100),
    @Application NVARCHAR(256),
    @LogLevel NVARCHAR(20),
    @Message NVARCHAR(MAX),
    @HostName NVARCHAR(256),
    @StackTrace NVARCHAR(MAX)
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO dbo.CacIntegrationLog (CorrelationId, ClientId, ChartNavId, ProjectId, Application, LogLevel, Message, HostName, StackTrace)
    VALUES (@CorrelationId, @ClientId, @ChartNavId, @ProjectId, @Application, @LogLevel, @Message, @HostName, @StackTrace);
END
GO
