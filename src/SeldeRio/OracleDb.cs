/*
 * Keeps one ODBC connection to an Oracle database and stores excise codes in the
 * GALVOTO_DEV.GALVOTO_BARCODE_EGAIS table. The public Connect stores the Config. Every later
 * operation calls the private Connect first, which reuses an open connection or builds a new one,
 * and creates the table, sequence and triggers when the table is missing. Insert and Delete run
 * their Try worker and, on an exception, drop the connection, reconnect and retry once. A null
 * EgaisResponse from Connect means success; any other value is returned to the caller as the
 * failure.
 */
using System;
using System.Data.Common;
using System.Data;
using System.Data.Odbc;
using System.Text.RegularExpressions;

using GALVOTO.WELVAVIO.Network;
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    public class OracleDb : IEgaisDb
    {
        /// <summary>
        /// Set by the public Connect and read on every reconnect, and by TryInsert and TryDelete
        /// for their error texts.
        /// </summary>
        private Config cfg = null; // Application Config object
        /// <summary>
        /// Shared by all operations; it is null after Disconnect and is replaced whenever Connect
        /// has to open a new connection.
        /// </summary>
        private OdbcConnection conn = null;   // Database connection

        /// <summary>
        /// Must be called before the other methods, since the private Connect reports -2 while cfg
        /// is null.
        /// </summary>
        public EgaisResponse Connect(Config cfg)
        {
            Log.Line(Log.Levels.Norm, "Database is Oracle");
            this.cfg = cfg;

            return Connect();
        }

        private EgaisResponse Connect()
        {
            EgaisResponse res = null;
            string connString = null;


            // A null result signals success, so an already open connection is reused without
            // reading the config again.
            if (conn != null && (conn.State == ConnectionState.Open))
                return null;

            if (cfg == null)
            {
                res = new EgaisResponse(-2, "DB Connect: Config is null!");
            }
            else if (String.IsNullOrEmpty(cfg.ConnectionString))
            {
                // Without an explicit connection string, Driver, Database, User and Pass are all
                // required; only Host may be empty.
                if (String.IsNullOrEmpty(cfg.Driver) || String.IsNullOrEmpty(cfg.Database) || String.IsNullOrEmpty(cfg.User) ||
                    String.IsNullOrEmpty(cfg.Pass))
                    res = new EgaisResponse(-3, "Database ODBC Driver or DB Name or user login is empty!");
                else
                {
                    string host = cfg.Host; // Oracle Server Name or IP address
                    if (String.IsNullOrEmpty(host))
                        host = "127.0.0.1";

                    Log.Line(Log.Levels.Norm, "Connect to Oracle using: Driver={0} Host={1} Database={2} Login={3}/{4}", 
                        cfg.Driver, host, cfg.Database, cfg.User, "***");

                    // The triple braces emit literal braces around the driver name, so Driver X
                    // gives DRIVER={X}. The database name fills both DATABASE and DBQ.
                    connString = String.Format(
                    "DRIVER={{{0}}};SERVER={1};DATABASE={2};DBQ={2};UID={3};PWD={4};",
                    cfg.Driver, host, cfg.Database, cfg.User, cfg.Pass);
                }
            }
            else if (!String.IsNullOrEmpty(cfg.ConnectionString))
            {
                // A connection string made only of spaces trims to empty and is then rejected with
                // -5 below.
                connString = cfg.ConnectionString.Trim();
                Log.Line(Log.Levels.Norm, "Connect to Oracle using the Connection string");
            }
            else
                res = new EgaisResponse(-4, "Connection parameters is empty!");

            if (res == null && String.IsNullOrEmpty(connString))
                res = new EgaisResponse(-5, "Connection string is empty!");

            if (res == null)
            {
                // Masks the value of PWD or PASSWORD, in any letter case, before logging; for
                // example UID=a;PWD=b; is logged as UID=a;PWD=***;.
                Log.Line(6, "Connection string: {0}", Regex.Replace(connString, "(PWD|PASSWORD)=[^;]*", "$1=***", RegexOptions.IgnoreCase));

                try
                {
                    // A connection that exists but is not open is disposed before it is replaced.
                    if (conn != null) conn.Dispose();
                    conn = new OdbcConnection(connString);
                    conn.Open();

                    if (conn.State != ConnectionState.Open)
                        res = new EgaisResponse(-6, "Can't connect to database!");
                    else
                    {
                        Log.Line(Log.Levels.Norm, "Oracle DB is Connected. Server version: {0}", conn.ServerVersion);

                        // The query returns null when owner GALVOTO_DEV has no such table, and
                        // that starts the schema creation below.
                        OdbcCommand cmd = new OdbcCommand("SELECT 'VALID' FROM DBA_TABLES WHERE TABLE_NAME='GALVOTO_BARCODE_EGAIS' AND OWNER='GALVOTO_DEV'", conn);

                        if (cmd.ExecuteScalar() == null)
                        { // create a new table GALVOTO_DEV.GALVOTO_BARCODE_EGAIS

                            Log.Line(Log.Levels.Norm, "Create new table GALVOTO_DEV.GALVOTO_BARCODE_EGAIS");

                            cmd.CommandText = "CREATE TABLE GALVOTO_DEV.GALVOTO_BARCODE_EGAIS (EGAIS_SEQ NUMBER(10) NOT NULL,RVC NUMBER(6) NOT NULL,UWS NUMBER(6) NOT NULL,EMPL NUMBER(10) NOT NULL,DATETIME TIMESTAMP DEFAULT CURRENT_TIMESTAMP,EXCISE_CODE VARCHAR2(150))";
                            cmd.ExecuteNonQuery();

                            cmd.CommandText = "ALTER TABLE GALVOTO_DEV.GALVOTO_BARCODE_EGAIS ADD (CONSTRAINT EGAIS_PK PRIMARY KEY (EGAIS_SEQ))";
                            cmd.ExecuteNonQuery();

                            // A failure to create the sequence is ignored, so an error here, such
                            // as the sequence already existing, does not stop the triggers from
                            // being created.
                            try
                            {
                                cmd.CommandText = "CREATE SEQUENCE GALVOTO_DEV.EGAIS_SEQS START WITH 1";
                                cmd.ExecuteNonQuery();
                            }
                            catch
                            {

                            }

                            // Fills EGAIS_SEQ from EGAIS_SEQS on every insert. This is why
                            // TryInsert supplies no key, while DATETIME comes from its column
                            // default.
                            cmd.CommandText = "CREATE OR REPLACE TRIGGER GALVOTO_DEV.GALVOTO_BARCODE_EGAIS_SEQ\nBEFORE INSERT ON GALVOTO_DEV.GALVOTO_BARCODE_EGAIS\nREFERENCING NEW AS NEW OLD AS OLD\nFOR EACH ROW\nBEGIN\n  SELECT EGAIS_SEQS.NEXTVAL INTO :NEW.EGAIS_SEQ FROM DUAL;\nEND;";
                            cmd.ExecuteNonQuery();

                            // Refreshes DATETIME on every update, so the column that
                            // DeleteOldTrans compares reflects a row's last change.
                            cmd.CommandText = "CREATE OR REPLACE TRIGGER GALVOTO_DEV.GALVOTO_BARCODE_EGAIS_TIMESTAMP\nBEFORE UPDATE ON GALVOTO_DEV.GALVOTO_BARCODE_EGAIS\nREFERENCING NEW AS NEW OLD AS OLD\nFOR EACH ROW\nBEGIN\n  SELECT CURRENT_TIMESTAMP INTO :NEW.DATETIME FROM DUAL;\nEND;";
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Line(Log.Levels.Norm, "{0}", e.ToString());
                    // Returns only the first line of the message, up to any carriage return; the
                    // full exception is logged just above.
                    return new EgaisResponse(-7, e.Message.Split('\r')[0]);
                }
            }

            // Logs every error built in this method except -7, which has already returned.
            if (res != null)
                Log.Line(Log.Levels.Norm, res.ErrorText);

            return res;
        }

        /// <summary>
        /// Does nothing when there is no connection. Afterwards conn is null, so the next Connect
        /// builds a new one.
        /// </summary>
        public void Disconnect()
        {
            if (conn != null)
            {
                if (conn.State == ConnectionState.Open)
                    conn.Close();

                conn.Dispose(); conn = null;
                Log.Line(Log.Levels.Norm, "Oracle DB was Disconnected");
            }
        }

        /// <summary>
        /// Connects, then runs TryInsert. On any exception it reconnects and retries once; a second
        /// failure disconnects and returns error code 2 with the exception message.
        /// </summary>
        public EgaisResponse Insert(EgaisRequest req)
        {
            EgaisResponse res = Connect();
            if (res != null || conn == null)
                return res;

            try { res = TryInsert(req); }
            catch (Exception E)
            {  // try once more
                Log.Line(Log.Levels.Norm, "!!! {0}", E.Message);
                Disconnect();
                res = Connect();
                if (res != null || conn == null)
                    return res;

                try { res = TryInsert(req); }
                catch (Exception E2)
                {
                    Log.Line(Log.Levels.Norm, "!!! {0}", E2.Message);
                    Disconnect();
                    res = new EgaisResponse().Error(2, "{0}", E2.Message);
                }
            }

            return res;
        }

        /// <summary>
        /// Looks up the excise code first and inserts only when no row matches. An existing code
        /// yields error 1 with cfg.ExciseCodeExistsErr instead of a duplicate row.
        /// </summary>
        private EgaisResponse TryInsert(EgaisRequest req)
        {
            EgaisResponse res = null;
            OdbcCommand cmd = null;

            Log.Line(Log.Levels.Debug, "Insert: {0}", req.ExiseCode);

            // ODBC parameters are positional: the ? placeholders bind in the order AddWithValue is
            // called, and the names are not matched.
            cmd = new OdbcCommand("SELECT EGAIS_SEQ FROM GALVOTO_DEV.GALVOTO_BARCODE_EGAIS WHERE EXCISE_CODE=?", conn);
            // A null code is sent as an empty string, not as DBNull.
            cmd.Parameters.AddWithValue("@code", req.ExiseCode ?? "");
            object obj = cmd.ExecuteScalar();

            if (obj == null)
            {
                cmd = new OdbcCommand("INSERT INTO GALVOTO_DEV.GALVOTO_BARCODE_EGAIS (RVC,UWS,EMPL,EXCISE_CODE) VALUES(?,?,?,?)", conn);
                cmd.Parameters.AddWithValue("@rvc", req.Rvc ?? "");
                cmd.Parameters.AddWithValue("@uws", req.Uws ?? "");
                cmd.Parameters.AddWithValue("@empl", req.Employee ?? "");
                cmd.Parameters.AddWithValue("@code", req.ExiseCode ?? "");
            
                Log.Line(Log.Levels.Detail, "{0}", cmd.CommandText);

                cmd.ExecuteNonQuery();
                res = new EgaisResponse().Success();
            }
            else
            { // Error - already exists
                res = new EgaisResponse().Error(1, cfg.ExciseCodeExistsErr); 
            }

            return res;
        }

        /// <summary>
        /// Uses the same connect-and-retry-once pattern as Insert, around TryDelete.
        /// </summary>
        public EgaisResponse Delete(EgaisRequest req)
        {
            EgaisResponse res = Connect();
            if (res != null || conn == null)
                return res;

            try { res = TryDelete(req); }
            catch (Exception E) 
            {  // try once more
                Log.Line(Log.Levels.Norm, "!!! {0}", E.Message);
                Disconnect();
                res = Connect();
                if (res != null || conn == null)
                    return res;

                try { res = TryDelete(req); }
                catch (Exception E2)
                {
                    Log.Line(Log.Levels.Norm, "!!! {0}", E2.Message);
                    Disconnect();
                    res = new EgaisResponse().Error(2, "{0}", E2.Message);
                }
            }

            return res;
        }

        private EgaisResponse TryDelete(EgaisRequest req)
        {
            EgaisResponse res = null;
            OdbcCommand cmd = null;

            Log.Line(Log.Levels.Debug, "Delete: {0}", req.ExiseCode);

            cmd = new OdbcCommand("DELETE FROM GALVOTO_DEV.GALVOTO_BARCODE_EGAIS WHERE EXCISE_CODE=?", conn);
            cmd.Parameters.AddWithValue("@code", req.ExiseCode ?? "");
            Log.Line(Log.Levels.Detail, "{0}", cmd.CommandText);
            // Success means at least one row was removed. Zero rows, for example for a code
            // deleted earlier, gives error 1 with cfg.ExciseCodeNotExistsErr.
            if (cmd.ExecuteNonQuery() > 0) // if deleted
            { 
                Log.Line(Log.Levels.Debug, "Excise Code deleted");
                res = new EgaisResponse().Success();
            }
            else
            { // Error - doesn't exists or already Deleted
                res = new EgaisResponse().Error(1, cfg.ExciseCodeNotExistsErr);
            }

            return res;
        }

        public EgaisResponse Find(EgaisRequest req)
        {
            EgaisResponse res = Connect();
            if (res != null || conn == null)
                return res;

            OdbcCommand cmd = new OdbcCommand("", conn);
            cmd.ExecuteNonQuery();

            return res;
        }

        /// <summary>
        /// Removes rows whose DATETIME is older than cfg.DaysToKeepTrans days; with 30, rows are
        /// compared against SYSDATE-30. A failed Connect makes it return silently, there is no
        /// retry, and exceptions from the delete reach the caller.
        /// </summary>
        public void DeleteOldTrans()
        {
            if (Connect() != null) return;

            OdbcCommand cmd = new OdbcCommand(String.Format("DELETE FROM GALVOTO_DEV.GALVOTO_BARCODE_EGAIS WHERE DATETIME<(SYSDATE-{0})", cfg.DaysToKeepTrans), conn);
            cmd.ExecuteNonQuery();
        }
    }
}
