-- Table tbSYS_LogErr and the stored procedures that Library.Business.Cls_SYS_LogErr calls.
CREATE TABLE tbSYS_LogErr (
    Id int IDENTITY(1,1) PRIMARY KEY,
    Time_Sort datetime NULL,
    NameClass nvarchar(255),
    Description nvarchar(max),
    Hidden bit
)
GO
CREATE PROCEDURE st_SYS_LogErr_Insert @Time_Sort datetime, @NameClass nvarchar(255), @Description nvarchar(max), @Hidden bit AS
INSERT INTO tbSYS_LogErr (Time_Sort, NameClass, Description, Hidden) VALUES (@Time_Sort, @NameClass, @Description, @Hidden)
GO
CREATE PROCEDURE st_SYS_LogErr_Update @Id_find int, @Time_Sort datetime, @NameClass nvarchar(255), @Description nvarchar(max) AS
UPDATE tbSYS_LogErr SET Time_Sort = @Time_Sort, NameClass = @NameClass, Description = @Description WHERE Id = @Id_find
GO
CREATE PROCEDURE st_SYS_LogErr_Update_Hidden @Id int, @Hidden bit AS
UPDATE tbSYS_LogErr SET Hidden = @Hidden WHERE Id = @Id
GO
CREATE PROCEDURE st_SYS_LogErr_Delete @Id int AS
DELETE FROM tbSYS_LogErr WHERE Id = @Id
GO
CREATE PROCEDURE st_SYS_LogErr_SelectAll AS
SELECT * FROM tbSYS_LogErr ORDER BY Time_Sort DESC, Id DESC
GO
CREATE PROCEDURE st_SYS_LogErr_SelectAll_Key AS
SELECT Id FROM tbSYS_LogErr ORDER BY Id
GO
CREATE PROCEDURE st_SYS_LogErr_SelectByID @Id int AS
SELECT * FROM tbSYS_LogErr WHERE Id = @Id
GO
CREATE PROCEDURE st_SYS_LogErr_SelectAll_Hidden @Hidden bit AS
SELECT * FROM tbSYS_LogErr WHERE Hidden = @Hidden ORDER BY Time_Sort DESC, Id DESC
GO
CREATE PROCEDURE st_SYS_LogErr_Count @Hidden bit AS
SELECT COUNT(*) FROM tbSYS_LogErr WHERE Hidden = @Hidden
GO
CREATE PROCEDURE st_SYS_LogErr_Count_Key @Id int AS
SELECT COUNT(*) FROM tbSYS_LogErr WHERE Id = @Id
GO
CREATE PROCEDURE st_processSQL @sSQL nvarchar(max) AS
EXEC (@sSQL)
GO
