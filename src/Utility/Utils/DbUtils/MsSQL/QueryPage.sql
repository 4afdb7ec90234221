-- QueryPage: one page of the rows of the query in @SqlStr, for MsSQLUtils.Select(command,
-- pageSize, pageIndex). It gives three result sets: the query's columns with no rows, one row
-- with the page count and the row count, then the rows of page @PageCurrent.
CREATE PROCEDURE QueryPage
    @SqlStr ntext,
    @PageCurrent int,
    @PageSize int,
    @PageCount int OUTPUT
AS
SET NOCOUNT ON
DECLARE @Cursor int, @RecordCount int, @FirstRow int
-- A static, read-only cursor over the query; opening it gives the first result set.
EXEC sp_cursoropen @Cursor OUTPUT, @SqlStr, 8, 1, @RecordCount OUTPUT
SET @PageCount = CEILING(1.0 * @RecordCount / @PageSize)
SELECT @PageCount AS PageCount, @RecordCount AS RecordCount
-- Fetches @PageSize rows from the absolute position (16) where the page starts.
SET @FirstRow = (@PageCurrent - 1) * @PageSize + 1
EXEC sp_cursorfetch @Cursor, 16, @FirstRow, @PageSize
EXEC sp_cursorclose @Cursor
GO
