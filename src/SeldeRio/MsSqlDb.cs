/*
 * Keeps excise codes in the table dbo.galvoto_barcode_egais through one ODBC connection held
 * across calls. Connect(Config) stores the settings and opens the link. Insert, Delete, Find and
 * DeleteOldTrans each call the private Connect first; it returns null when the connection is
 * already open, and otherwise opens it and creates the table if it is absent. Insert and Delete
 * run their Try method; on an exception they drop the connection, reconnect and try once more
 * before reporting code 2. Disconnect releases the connection, so the next call starts fresh.
 */
using System;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    public class MsSqlDb : IEgaisDb
    {
        /// <summary>
        /// Settings stored by Connect(Config). Each later reconnect rebuilds the connection string
        /// from them, so they must be set before the first Insert or Delete, or Connect reports
        /// code -2.
        /// </summary>
        Config cfg;
        /// <summary>
        /// Shared connection, reused by all operations while its state is Open and set to null by
        /// Disconnect.
        /// </summary>
        OdbcConnection conn;

        //--------------------------------------------------------------
        /// <summary>
        /// Проверяет наличие соединения. Если его нет, то коннектится
        /// </summary>
        EgaisResponse Connect()
        {
            EgaisResponse res = null;
            string connStr = null;

            // An open connection returns null at once, which callers read as ready. Any other
            // state, such as Closed or Broken, falls through to a full reconnect.
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                return null;

            if (cfg == null)
                res = new EgaisResponse(-2, "DB Connect: Config is null!");
            else if (string.IsNullOrEmpty(cfg.ConnectionString))
            {
                // When no ready-made ConnectionString is given, all four of these fields are
                // required; only Host may be empty.
                if (string.IsNullOrEmpty(cfg.Driver) || string.IsNullOrEmpty(cfg.Database)
                    || string.IsNullOrEmpty(cfg.User) || string.IsNullOrEmpty(cfg.Pass))
                    res = new EgaisResponse(-3, "Database ODBC Driver or DB Name or user login is empty!");
                else
                {
                    string host = cfg.Host;

                    // An empty Host falls back to the local loopback address.
                    if (string.IsNullOrEmpty(host)) host = "127.0.0.1";

                    Log.Line(Log.Levels.Norm, "Connect to ODBC/Sybase using: Driver={0} Host={1} Database={2} Login={3}/{4}",
                        cfg.Driver, host, cfg.Database, cfg.User, "***");

                    connStr = string.Format("DRIVER={{{0}}};SERVER={1};DATABASE={2};DBQ={2};UID={3};PWD={4};",
                        cfg.Driver, host, cfg.Database, cfg.User, cfg.Pass);
                }
            }
            else if (!string.IsNullOrEmpty(cfg.ConnectionString))
            {
                // A ConnectionString is used as given apart from trimming, so one made only of
                // spaces becomes empty here and ends in code -5 below.
                connStr = cfg.ConnectionString.Trim();
                Log.Line(Log.Levels.Norm, "Connect to MSSQL using the Connection string");
            }
            else
                res = new EgaisResponse(-4, "Connection parameters is empty!");

            // Catches an empty string from either branch when no earlier error code has been set.
            if (res == null && string.IsNullOrEmpty(connStr))
                res = new EgaisResponse(-5, "Connection string is empty!");

            if (res == null)
            {
                // The log receives a copy with password values masked, matching the key without
                // regard to case, so UID=u;PWD=p; is written as UID=u;PWD=***;
                Log.Line(Log.Levels.Max, "Connection string: {0}",
                    Regex.Replace(connStr, @"(?i)(PWD|Password)\s*=[^;]*", "$1=***"));

                try
                {
                    // Any previous connection object, for example one left Broken, is disposed
                    // before the new one replaces it.
                    if (conn != null) conn.Dispose();
                    conn = new OdbcConnection(connStr);
                    conn.Open();
                    // This check turns an Open that returns without reaching the Open state into
                    // code -6.
                    if (conn.State != System.Data.ConnectionState.Open)
                        res = new EgaisResponse(-6, "Can't connect to database!");
                    else
                    {
                        Log.Line(Log.Levels.Norm, "MSSQL DB is Connected. Server version: {0}", conn.ServerVersion);

                        // The batch creates the table only when sysobjects has no user table of
                        // that name, so it can run on every successful connect. The identity
                        // column numbers the rows, and datetime defaults to the insert time, which
                        // DeleteOldTrans compares against.
                        OdbcCommand cmd = new OdbcCommand("if not exists "
                                + "(select * from sysobjects where name='galvoto_barcode_egais' and xtype='U')"
                                + "CREATE TABLE dbo.galvoto_barcode_egais "
                                + "(egais_seq INT NOT NULL IDENTITY(1,1) PRIMARY KEY,rvc INT,uws INT,empl INT,"
                                + "datetime DATETIME DEFAULT CURRENT_TIMESTAMP,excise_code VARCHAR(150))", conn);

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception exc)
                {
                    Log.Line(Log.Levels.Norm, "{0}", exc.ToString());
                    // Only the first line of the exception message, up to the first carriage
                    // return, is returned with code -7; the full exception was logged just above.
                    // This return also skips the error logging at the end.
                    return new EgaisResponse(-7, exc.Message.Split('\x0D')[0]);
                }
            }

            // A failure that reaches this point is logged with its text; on success the method
            // returns null.
            if (res != null)
                Log.Line(Log.Levels.Norm, res.ErrorText);

            return res;
        }
        //--------------------------------------------------------------
        /// <summary>
        /// Закрывает соединение с БД
        /// </summary>
        public void Disconnect()
        {
            if (conn != null)
            {
                if (conn.State == System.Data.ConnectionState.Open)
                    conn.Close();

                // Dispose follows Close, so the object is released whether or not it was open.
                conn.Dispose();

                Log.Line(Log.Levels.Norm, "MSSQL DB was Disconnected");

                // Clearing the field makes the next Connect build a new connection instead of
                // checking a disposed one.
                conn = null;
            }
        }
        //--------------------------------------------------------------
        public EgaisResponse Connect(Config cfg)
        {
            Log.Line(Log.Levels.Norm, "Database is MSSQL");

            // This replaces any earlier settings, but a connection that is already open stays in
            // use even if the new cfg names another database.
            this.cfg = cfg;

            return Connect();
        }
        //--------------------------------------------------------------
        public EgaisResponse Insert(EgaisRequest req)
        {
            EgaisResponse res = Connect();

            // Returns the connect error without running the insert.
            if (res != null || conn == null)
                return res;

            try
            {
                res = TryInsert(req);
            }
            catch (Exception exc)
            {
                Log.Line(Log.Levels.Norm, "!!! {0}", exc.Message);
                // The first failure is treated as a possibly dropped link: the connection is torn
                // down and rebuilt, and the insert is repeated exactly once.
                Disconnect();

                // может коннект отвалился - попробуем ещё раз
                res = Connect();

                if (res != null || conn == null)
                    return res;

                try
                {
                    res = TryInsert(req);
                }
                catch (Exception exc1)
                {
                    Log.Line(Log.Levels.Norm, "!!! {0}", exc1.Message);
                    Disconnect();
                    // A second failure gives code 2 with the exception text and leaves no
                    // connection, so the next call reconnects from scratch.
                    res = new EgaisResponse().Error(2, "{0}", exc1.Message);
                }
            }
            return res;
        }
        //--------------------------------------------------------------
        EgaisResponse TryInsert(EgaisRequest req)
        {
            EgaisResponse res = null;

            Log.Line(Log.Levels.Debug, "Insert: {0}", req.ExiseCode);

            // проверка на наличие
            OdbcCommand cmd = new OdbcCommand(
                "SELECT egais_seq FROM dbo.galvoto_barcode_egais WHERE excise_code=?", conn);
            // ODBC binds parameters by the position of the ? markers, not by the names given here.
            // A null code is sent as an empty string.
            cmd.Parameters.AddWithValue("@code", (object)req.ExiseCode ?? string.Empty);

            // ExecuteScalar yields null when no row matches, and that is the only case that leads
            // to an insert.
            Object o = cmd.ExecuteScalar();

            // A found row means the code is already stored, so the response carries code 1 with
            // the configured duplicate text.
            if (o == null)
            {
                cmd = new OdbcCommand("INSERT INTO dbo.galvoto_barcode_egais (rvc,uws,empl,excise_code) "
                        + "VALUES(?,?,?,?)", conn);
                // Values are added in the column order rvc, uws, empl, excise_code to match the
                // markers. The table defaults fill egais_seq and datetime.
                cmd.Parameters.AddWithValue("@rvc", req.Rvc);
                cmd.Parameters.AddWithValue("@uws", req.Uws);
                cmd.Parameters.AddWithValue("@empl", req.Employee);
                cmd.Parameters.AddWithValue("@code", (object)req.ExiseCode ?? string.Empty);

                Log.Line(Log.Levels.Detail, "{0}", cmd.CommandText);

                cmd.ExecuteNonQuery();
                res = new EgaisResponse().Success();
            }
            else
                res = new EgaisResponse().Error(1, cfg.ExciseCodeExistsErr);

            return res;
        }
        //--------------------------------------------------------------
        public EgaisResponse Delete(EgaisRequest req)
        {
            EgaisResponse res = Connect();

            if (res != null || conn == null)
                return res;

            try
            {
                res = TryDelete(req);
            }
            catch (Exception exc)
            {
                Log.Line(Log.Levels.Norm, "!!! {0}", exc.Message);
                // This uses the same single retry as Insert: disconnect, reconnect and run
                // TryDelete again, returning code 2 on a second exception.
                Disconnect();

                // может коннект отвалился - попробуем ещё раз
                res = Connect();

                if (res != null || conn == null)
                    return res;

                try
                {
                    res = TryDelete(req);
                }
                catch (Exception exc1)
                {
                    Log.Line(Log.Levels.Norm, "!!! {0}", exc1.Message);
                    Disconnect();
                    res = new EgaisResponse().Error(2, "{0}", exc1.Message);
                }
            }
            return res;
        }
        //--------------------------------------------------------------
        EgaisResponse TryDelete(EgaisRequest req)
        {
            EgaisResponse res = null;

            Log.Line(Log.Levels.Debug, "Delete: {0}", req.ExiseCode);

            OdbcCommand cmd = new OdbcCommand(
                "DELETE FROM dbo.galvoto_barcode_egais WHERE excise_code=?", conn);
            cmd.Parameters.AddWithValue("@code", (object)req.ExiseCode ?? string.Empty);

            Log.Line(Log.Levels.Detail, "{0}", cmd.CommandText);

            // ExecuteNonQuery returns the number of rows removed, and every row with a matching
            // code goes at once. Zero means the code was not stored, which gives code 1 with the
            // configured not-found text.
            if (cmd.ExecuteNonQuery() > 0)
            {
                Log.Line(Log.Levels.Debug, "Excise Code deleted");
                res = new EgaisResponse().Success();
            }
            else
                res = new EgaisResponse().Error(1, cfg.ExciseCodeNotExistsErr);

            return res;
        }
        //--------------------------------------------------------------
        public EgaisResponse Find(EgaisRequest req)
        {
            EgaisResponse res = Connect();

            if (res != null || conn == null)
                return res;

            OdbcCommand cmd = new OdbcCommand("", conn);
            cmd.ExecuteNonQuery();

            return res;
        }
        //--------------------------------------------------------------
        /// <summary>
        /// Удаление устаревших записей акцизных марок
        /// </summary>
        public void DeleteOldTrans()
        {
            // A failed connect ends the cleanup quietly; Connect has already logged the error.
            if (Connect() != null)
                return;

            // The retention count is negated and formatted into the SQL. With 30 days kept, the
            // condition is datetime<DATEADD(DAY,-30,GetDate()), so rows stored more than thirty
            // days ago are deleted.
            OdbcCommand cmd = new OdbcCommand(
                string.Format("DELETE FROM dbo.galvoto_barcode_egais WHERE datetime<DATEADD(DAY,{0},GetDate())",
                    -cfg.DaysToKeepTrans), conn);

            cmd.ExecuteNonQuery();
        }
        //--------------------------------------------------------------
    }
}
