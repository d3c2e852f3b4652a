-- The table of ExceptionHandlerSql.LogEntry; SQL Server runs this script and SQLite accepts it.
CREATE TABLE ExceptionLog (
    ID uniqueidentifier NOT NULL PRIMARY KEY,
    Date datetime NOT NULL,
    Message nvarchar(4000) NULL,
    Application nvarchar(256) NULL,
    Url nvarchar(2048) NULL,
    QueryString nvarchar(2048) NULL,
    HostHeader nvarchar(256) NULL,
    Module nvarchar(256) NULL,
    RemoteIP nvarchar(64) NULL,
    Severity int NOT NULL,
    StackTrace ntext NULL
);
