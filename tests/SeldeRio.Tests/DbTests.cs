/*
 * Tests the database backends directly, without the service. OracleDb is run through an insert and
 * a delete of an excise code. Each of OdbcDb, OracleDb and MsSqlDb is checked for how it reports a
 * bad login. Connect returns null on success and an EgaisResponse with the error otherwise. Insert
 * and Delete report a repeated call as error code 1.
 */
using System;
using Xunit;

namespace SeldeRio.Tests
{
    /// <summary>
    /// The backends on the database stand-in (stubs/pos-db.sql).
    /// </summary>
    public class DbTests
    {
        [Fact]
        public void OracleDbInsertsAndDeletesACodeOnce()
        {
            OracleDb db = new OracleDb();
            // A fresh GUID as the excise code keeps each run clear of rows left by earlier runs.
            EgaisRequest req = new EgaisRequest("{\"rvc\":\"1\",\"uws\":\"2\",\"employee\":\"3\",\"excisecode\":\"" + Guid.NewGuid().ToString("N") + "\"}");
            Assert.Null(db.Connect(ServiceTests.Settings("oracle", 5199)));
            try
            {
                Assert.True(db.Insert(req).IsSuccess);
                EgaisResponse repeat = db.Insert(req);
                Assert.Equal(1, repeat.ErrorCode);
                Assert.Equal("Excise Code already exists", repeat.ErrorText);
                Assert.True(db.Delete(req).IsSuccess);
                EgaisResponse missing = db.Delete(req);
                Assert.Equal(1, missing.ErrorCode);
                Assert.Equal("Excise Code does't exists", missing.ErrorText);
            }
            finally
            {
                db.Disconnect();
            }
        }

        /// <summary>
        /// Picks the backend by name; any name not matched, such as mssql, goes to MsSqlDb.
        /// </summary>
        static EgaisResponse Connect(string dbType, Config cfg)
        {
            switch (dbType)
            {
                case "odbc": return new OdbcDb().Connect(cfg);
                case "oracle": return new OracleDb().Connect(cfg);
                default: return new MsSqlDb().Connect(cfg);
            }
        }

        [Theory]
        [InlineData("odbc", "Driver")]
        [InlineData("oracle", "Database")]
        [InlineData("mssql", "User")]
        [InlineData("odbc", "Pass")]
        public void ConnectWithoutALoginFieldFails(string dbType, string empty)
        {
            Config cfg = new Config { Driver = "MariaDB Unicode", Database = "pos", User = "selderio", Pass = "selderio" };
            // Reflection blanks the field named by the row, so Config's login members must be
            // public fields; GetField returns null for a property, and SetValue would then throw.
            typeof(Config).GetField(empty).SetValue(cfg, "");
            // -3 is expected whenever one login field is empty.
            Assert.Equal(-3, Connect(dbType, cfg).ErrorCode);
        }

        [Theory]
        [InlineData("odbc")]
        [InlineData("oracle")]
        [InlineData("mssql")]
        public void ConnectThatCannotOpenGivesTheDriversFirstLine(string dbType)
        {
            Config cfg = new Config { Driver = "MariaDB Unicode", Database = "pos", User = "selderio", Pass = "wrong" };
            EgaisResponse res = Connect(dbType, cfg);
            Assert.Equal(-7, res.ErrorCode);
            Assert.Contains("Access denied", res.ErrorText);
            // Only the first line of the driver's message is kept, so no carriage return remains.
            Assert.DoesNotContain("\r", res.ErrorText);
        }
    }
}
