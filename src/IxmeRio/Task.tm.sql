CREATE TABLE [Timer] (
    [ID] COUNTER PRIMARY KEY,
    [IsCycle] BIT,
    [CycleType] INTEGER,
    [Interval] INTEGER,
    [FirstRunTime] DATETIME,
    [URL] MEMO,
    [HasReturn] BIT,
    [ReturnValue] TEXT(255),
    [ResubmitInterval] INTEGER,
    [Status] INTEGER,
    [LastRunTime] DATETIME,
    [RunCounter] INTEGER,
    [WebId] TEXT(255)
)
