using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Library.Business;
using MyLog;
using Xunit;

namespace Library.Tests
{
    // Starts the SQL Server stand-in on a free port with the shipped schema.
    public class StandInFixture
    {
        public StandInFixture()
        {
            // AppContext.BaseDirectory is the test output folder, so the schema file must be
            // copied there under Database; port 0 lets the listener pick a free port.
            int port = new SqlServer.TdsServer(Path.Combine(AppContext.BaseDirectory, "Database", "tbSYS_LogErr.sql")).Start(0);
            AccessDB.ConnectionString = "Data Source=127.0.0.1," + port + ";User ID=sa;Password=x;Encrypt=false";
        }
    }

    public class LogErrTests : IClassFixture<StandInFixture>
    {
        private readonly Cls_SYS_LogErr _log = new Cls_SYS_LogErr();

        public LogErrTests(StandInFixture fixture)
        {
            // All tests in the class share one database, so this clear is what keeps rows from one
            // test out of the next.
            new Log_DB().Detete_ALL();
        }

        private static int Insert(string nameClass, string description, DateTime time)
        {
            Assert.Equal(1, new Cls_SYS_LogErr(time, nameClass, description, false).doInsert());
            // The highest Id is taken as the new row's Id; xUnit runs the tests of one class one
            // at a time, so no other insert can come between these two calls.
            return new Cls_SYS_LogErr().getMaxIdAuto();
        }

        private static DataRow[] Rows(DataTable table)
        {
            return table.Rows.Cast<DataRow>().ToArray();
        }

        private static object[] Ids(DataTable table)
        {
            return Rows(table).Select(r => r["Id"]).ToArray();
        }

        [Fact]
        public void SetLog_AddsARowWithTheTimeNow()
        {
            new Log_DB().setLog("Form1", "boom");

            DataRow row = Assert.Single(Rows(_log.getDataTable_My()));
            Assert.Equal("Form1", row["NameClass"]);
            Assert.Equal("boom", row["Description"]);
            Assert.False((bool)row["Hidden"]);
            // The window of five seconds before to one second after allows for the time between
            // setLog stamping the row and this check.
            Assert.InRange((DateTime)row["Time_Sort"], DateTime.Now.AddSeconds(-5), DateTime.Now.AddSeconds(1));

            string connectionString = AccessDB.ConnectionString;
            // Nothing is expected to listen on port 1, and the two-second timeout keeps the failed
            // attempt short; setLog must let the SqlException escape rather than swallow it.
            AccessDB.ConnectionString = "Data Source=127.0.0.1,1;User ID=sa;Password=x;Encrypt=false;Connect Timeout=2";
            try
            {
                Assert.Throws<SqlException>(() => new Log_DB().setLog("Form1", "server down"));
            }
            finally
            {
                // The connection string is static, so without this restore every later test in the
                // class would fail to connect.
                AccessDB.ConnectionString = connectionString;
            }
        }

        [Fact]
        public void SetLog_EmptiesTheLogPastFiftyVisibleRows()
        {
            Log_DB logDb = new Log_DB();
            for (int i = 0; i < 51; i++) logDb.setLog("Form1", "error " + i);
            Assert.Equal(51, _log.countRows(false));

            // With 51 visible rows already stored, this 52nd call leaves only its own row.
            logDb.setLog("Form1", "last");

            Assert.Equal("last", Assert.Single(Rows(_log.getDataTable_My()))["Description"]);
        }

        [Fact]
        public void DeteteAll_LeavesNoRow()
        {
            Insert("A", "one", DateTime.Now);
            Insert("B", "two", DateTime.Now);

            new Log_DB().Detete_ALL();

            Assert.Empty(Rows(_log.getDataTable_My()));
        }

        [Fact]
        public void DoInsert_StoresAnUnsetTimeAsNull()
        {
            // Time_Sort is never set here, and the row read back must hold DBNull for it.
            Assert.Equal(1, new Cls_SYS_LogErr { NameClass = "A", Description = "no time" }.doInsert());

            DataRow row = Assert.Single(Rows(_log.getDataTable_My()));
            Assert.Equal(DBNull.Value, row["Time_Sort"]);
            Assert.Equal("no time", row["Description"]);
        }

        [Fact]
        public void DoUpdate_ChangesTheRowFound()
        {
            int id = Insert("A", "before", DateTime.Now);
            int other = Insert("B", "untouched", DateTime.Now);
            DateTime time = new DateTime(2020, 1, 2, 3, 4, 5);

            // Id_find picks the row to change; the second row inserted above shows that no other
            // row is touched.
            Assert.Equal(1, new Cls_SYS_LogErr(time, "C", "after", false) { Id_find = id }.doUpdate());

            DataRow row = _log.getDataTable_My(id).Rows[0];
            Assert.Equal(time, row["Time_Sort"]);
            Assert.Equal("C", row["NameClass"]);
            Assert.Equal("after", row["Description"]);
            Assert.Equal("untouched", _log.getDataTable_My(other).Rows[0]["Description"]);
        }

        [Fact]
        public void DoUpdateHidden_IsFollowedByCountsAndLists()
        {
            int id = Insert("A", "hide me", DateTime.Now);
            Insert("B", "shown", DateTime.Now);

            Assert.Equal(1, new Cls_SYS_LogErr { Id_find = id, Hidden = true }.doUpdateHidden());

            // After one of the two rows is hidden, one row counts as hidden and one as visible;
            // setting Hidden back to false below leaves no hidden row.
            Assert.Equal(1, _log.countRows(true));
            Assert.Equal(1, _log.countRows(false));
            Assert.Equal(id, Assert.Single(Rows(_log.getDataTable_Hidden(true)))["Id"]);
            Assert.Equal("shown", Assert.Single(Rows(_log.getDataTable_Hidden(false)))["Description"]);

            new Cls_SYS_LogErr { Id_find = id, Hidden = false }.doUpdateHidden();
            Assert.Equal(0, _log.countRows(true));
        }

        [Fact]
        public void DoDelete_RemovesOnlyTheRowFound()
        {
            int id = Insert("A", "delete me", DateTime.Now);
            Insert("B", "keep me", DateTime.Now);

            Assert.Equal(1, new Cls_SYS_LogErr { Id_find = id }.doDelete());

            Assert.Equal("keep me", Assert.Single(Rows(_log.getDataTable_My()))["Description"]);
        }

        [Fact]
        public void Lookups_FindRowsAndIds()
        {
            Assert.Equal(0, _log.getMaxIdAuto());
            int first = Insert("A", "one", DateTime.Now.AddMinutes(-1));
            int second = Insert("B", "two", DateTime.Now);

            // With "second" newer in both time and Id, getDataTable_My lists it first, while
            // getDataTable_My_Key below gives ascending Id order.
            Assert.Equal(new object[] { second, first }, Ids(_log.getDataTable_My()));
            Assert.Equal("one", Assert.Single(Rows(_log.getDataTable_My(first)))["Description"]);
            Assert.Equal(new object[] { first, second }, Ids(_log.getDataTable_My_Key()));
            Assert.True(new Cls_SYS_LogErr { Id = first }.countRows_Key());
            // countRows_Key gives false for an Id past the highest one stored.
            Assert.False(new Cls_SYS_LogErr { Id = second + 1 }.countRows_Key());
            Assert.Equal(second, _log.getMaxIdAuto());
        }

        [Fact]
        public void WhereAndTime_FilterAndSort()
        {
            int old = Insert("A", "old", DateTime.Now.AddHours(-1));
            int b = Insert("B", "new", DateTime.Now);
            int a = Insert("A", "newest", DateTime.Now.AddMinutes(1));

            // The filter and order are passed as raw SQL fragments; a blank filter with an empty
            // order still returns all three rows, oldest first.
            Assert.Equal(new object[] { a, old }, Ids(_log.getDataTable_Where("NameClass = 'A'", "Id DESC")));
            Assert.Equal(new object[] { old, b, a }, Ids(_log.getDataTable_Where(" ", "")));
            // getDataTable_Time takes a whole " WHERE ..." fragment and returns the newest time
            // first.
            Assert.Equal(new object[] { a, old }, Ids(_log.getDataTable_Time(" WHERE NameClass = 'A'")));
        }

        [Fact]
        public void ProcessSql_RunsStatementsAndQueries()
        {
            int id = Insert("A", "one", DateTime.Now);

            // doSQL returns true when the statement runs and throws SqlException when it fails, as
            // checked at the end of this test.
            Assert.True(_log.doSQL("UPDATE tbSYS_LogErr SET Description = 'by sql' WHERE Id = " + id));

            DataRow row = Assert.Single(Rows(_log.getDataTable_SQL_pro("SELECT Id, Description FROM tbSYS_LogErr")));
            Assert.Equal(id, row["Id"]);
            Assert.Equal("by sql", row["Description"]);
            Assert.Throws<SqlException>(() => _log.doSQL("UPDATE NoSuchTable SET Id = 1"));
        }

        [Fact]
        public void FailingStatements_AreLogged()
        {
            // A failing query returns null and a failing insert returns -1, and each failure is
            // logged in the same table under the name tbSYS_LogErr, with a message that names the
            // bad column or the missing @NameClass parameter.
            Assert.Null(_log.getDataTable_Where("NoSuchColumn = 1", ""));
            Assert.Equal(-1, new Cls_SYS_LogErr { Description = "no name" }.doInsert());

            DataRow[] rows = Rows(_log.getDataTable_My());
            Assert.Equal(2, rows.Length);
            Assert.All(rows, r => Assert.Equal("tbSYS_LogErr", r["NameClass"]));
            Assert.Contains(rows, r => r["Description"].ToString().Contains("NoSuchColumn"));
            Assert.Contains(rows, r => r["Description"].ToString().Contains("@NameClass"));
        }
    }
}
