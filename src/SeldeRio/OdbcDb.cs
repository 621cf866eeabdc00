/*
 * Keeps excise codes in the table custom.galvoto_barcode_egais on an ODBC data source, using one
 * connection shared by all calls. Connect(Config) saves the settings and opens the link. Each
 * public operation first calls the private Connect, which returns null if the connection is open,
 * and otherwise reconnects and creates the table when a lookup in sysobjects finds none. Insert
 * and Delete wrap their Try methods in one reconnect-and-retry cycle. Disconnect closes and
 * forgets the connection so that a later call builds a new one.
 */
using System;
using System.Data.Odbc;
using System.Text.RegularExpressions;
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    public class OdbcDb : IEgaisDb
    {
        /// <summary>
        /// Settings saved by Connect(Config). Reconnects read them again, so they must be set
        /// before any other operation, or Connect answers with code -2.
        /// </summary>
        Config cfg;
        /// <summary>
        /// The single connection shared by all operations. It is null before the first connect and
        /// after Disconnect.
        /// </summary>
        OdbcConnection conn;

        //---------------------------------------------------------------------
        /// <summary>
        /// Проверяет наличие соединения. Если его нет, то коннектится
        /// </summary>
        EgaisResponse Connect()
        {
            EgaisResponse res = null;
            string connStr = null;

            // An open connection needs no work, and null tells the caller to proceed. A closed or
            // broken one goes through the full connect below.
            if (conn != null && conn.State == System.Data.ConnectionState.Open)
                return null;

            if (cfg == null)
                res = new EgaisResponse(-2, "DB Connect: Config is null!");
            else if (string.IsNullOrEmpty(cfg.ConnectionString))
            {
                // Without a ConnectionString, the driver, database, user and password are all
                // required; a missing one gives code -3.
                if (string.IsNullOrEmpty(cfg.Driver) || string.IsNullOrEmpty(cfg.Database)
                    || string.IsNullOrEmpty(cfg.User) || string.IsNullOrEmpty(cfg.Pass))
                    res = new EgaisResponse(-3, "Database ODBC Driver or DB Name or user login is empty!");
                else
                {
                    string host = cfg.Host;

                    // An empty Host means the local loopback address.
                    if (string.IsNullOrEmpty(host)) host = "127.0.0.1";

                    Log.Line(Log.Levels.Norm, "Connect to ODBC/Sybase using: Driver={0} Host={1} Database={2} Login={3}/{4}",
                        cfg.Driver, host, cfg.Database, cfg.User, "***");

                    // The doubled braces inside the format produce literal braces, so for Driver
                    // D, Host h, Database db, User u and Pass p the string becomes
                    // DRIVER={D};SERVER=h;DATABASE=db;DBQ=db;UID=u;PWD=p; with the database name
                    // repeated for DBQ.
                    connStr = string.Format("DRIVER={{{0}}};SERVER={1};DATABASE={2};DBQ={2};UID={3};PWD={4};",
                        cfg.Driver, host, cfg.Database, cfg.User, cfg.Pass);
                }
            }
            else if (!string.IsNullOrEmpty(cfg.ConnectionString))
            {
                // A supplied ConnectionString takes priority over the separate fields. Trimming
                // can leave it empty, for example when it holds only spaces, which then gives code
                // -5.
                connStr = cfg.ConnectionString.Trim();
                Log.Line(Log.Levels.Norm, "Connect to ODBC/Sybase using the Connection string");
            }
            else
                res = new EgaisResponse(-4, "Connection parameters is empty!");

            // Guards against opening with an empty string when neither branch set an error.
            if (res == null && string.IsNullOrEmpty(connStr))
                res = new EgaisResponse(-5, "Connection string is empty!");

            if (res == null)
            {
                // The string is logged only at Debug level, with any PWD= or Password= value, in
                // any letter case, replaced by ***, so PWD=p; appears as PWD=***;
                Log.Line(Log.Levels.Debug, "Connection string: {0}",
                    Regex.Replace(connStr, @"(?i)(PWD|Password)\s*=[^;]*", "$1=***"));

                try
                {
                    // The old connection object is disposed before a new one takes its place, so a
                    // broken link is never reused.
                    if (conn != null) conn.Dispose();
                    conn = new OdbcConnection(connStr);
                    conn.Open();
                    // An Open that returns without reaching the Open state is reported as code -6
                    // rather than as an exception.
                    if (conn.State != System.Data.ConnectionState.Open)
                        res = new EgaisResponse(-6, "Can't connect to database!");
                    else
                    {
                        Log.Line(Log.Levels.Norm, "ODBC/Sybase DB is Connected. Server version: {0}", conn.ServerVersion);

                        // Existence is checked by table name and type in sysobjects, and
                        // ExecuteScalar returns null when no row matches. A table of that name
                        // under any owner therefore counts as present.
                        OdbcCommand cmd = new OdbcCommand("SELECT 1 FROM sysobjects WHERE name='galvoto_barcode_egais' AND type='U'", conn);
                        object chk = cmd.ExecuteScalar();

                        if (chk == null)
                        {
                            // The table is created under the custom owner. egais_seq is generated
                            // automatically and datetime defaults to the current time;
                            // DeleteOldTrans later deletes by that column.
                            cmd = new OdbcCommand("CREATE TABLE custom.galvoto_barcode_egais "
                                 + "(egais_seq SEQ_NUM DEFAULT AUTOINCREMENT PRIMARY KEY,rvc SEQ_NUM,uws SEQ_NUM,empl SEQ_NUM,"
                                 + "datetime DATETIME DEFAULT CURRENT TIMESTAMP,excise_code VARCHAR(150))", conn);

                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception exc)
                {
                    Log.Line(Log.Levels.Norm, "{0}", exc.ToString());
                    // Returns code -7 with the exception message cut at its first carriage return.
                    // The full exception text goes to the log just above.
                    return new EgaisResponse(-7, exc.Message.Split('\x0D')[0]);
                }
            }

            // Any error code set along the way is logged here once; a successful connect returns
            // null.
            if (res != null)
                Log.Line(Log.Levels.Norm, res.ErrorText);

            return res;
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Закрывает соединение с БД
        /// </summary>
        public void Disconnect()
        {
            if (conn != null)
            {
                if (conn.State == System.Data.ConnectionState.Open)
                    conn.Close();

                // Dispose runs whether or not Close was needed, releasing the connection in any
                // state.
                conn.Dispose();

                Log.Line(Log.Levels.Norm, "ODBC/Sybase DB was Disconnected");

                // With the field cleared, the next operation's Connect sees no connection and
                // opens a new one.
                conn = null;
            }
        }
        //---------------------------------------------------------------------
        public EgaisResponse Connect(Config cfg)
        {
            Log.Line(Log.Levels.Norm, "Database is ODBC/Sybase");

            // The new settings take effect only on a reconnect; an already open connection is kept
            // as it is.
            this.cfg = cfg;

            return Connect();
        }
        //---------------------------------------------------------------------
        public EgaisResponse Insert(EgaisRequest req)
        {
            EgaisResponse res = Connect();

            // A connect error is passed straight back, and no insert is attempted.
            if (res != null || conn == null)
                return res;

            try
            {
                res = TryInsert(req);
            }
            catch (Exception exc)
            {
                Log.Line(Log.Levels.Norm, "!!! {0}", exc.Message);
                // Any exception from the first attempt is taken as a lost connection: it is
                // closed, reopened and the insert is run once more.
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
                    // After the second failure the connection is dropped and code 2 carries the
                    // exception message.
                    res = new EgaisResponse().Error(2, "{0}", exc1.Message);
                }
            }
            return res;
        }
        //---------------------------------------------------------------------
        EgaisResponse TryInsert(EgaisRequest req)
        {
            EgaisResponse res = null;

            Log.Line(Log.Levels.Debug, "Insert: {0}", req.ExiseCode);

            // проверка на наличие
            OdbcCommand cmd = new OdbcCommand(
                "SELECT egais_seq FROM custom.galvoto_barcode_egais WHERE excise_code=?", conn);
            // Parameters are bound to the ? markers in the order they are added; their names are
            // not used for matching. A null ExiseCode is looked up as an empty string.
            cmd.Parameters.AddWithValue("@code", (object)req.ExiseCode ?? string.Empty);

            Object o = cmd.ExecuteScalar();

            // No matching row gives a null scalar, so the insert runs only for a code not yet
            // stored. Otherwise code 1 with the configured duplicate text is returned.
            if (o == null)
            {
                cmd = new OdbcCommand("INSERT INTO custom.galvoto_barcode_egais (rvc,uws,empl,excise_code) "
                        + "VALUES(?,?,?,?)", conn);
                // The order here matches the column list rvc, uws, empl, excise_code. egais_seq
                // and datetime come from the table defaults.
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
        //---------------------------------------------------------------------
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
                // The same one-time recovery as in Insert applies: disconnect, reconnect and run
                // TryDelete again, with code 2 if that also throws.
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
        //---------------------------------------------------------------------
        EgaisResponse TryDelete(EgaisRequest req)
        {
            EgaisResponse res = null;

            Log.Line(Log.Levels.Debug, "Delete: {0}", req.ExiseCode);

            OdbcCommand cmd = new OdbcCommand(
                "DELETE FROM custom.galvoto_barcode_egais WHERE excise_code=?", conn);
            // A null code is sent as an empty string, so it removes only rows stored with an empty
            // code.
            cmd.Parameters.AddWithValue("@code", (object)req.ExiseCode ?? string.Empty);

            Log.Line(Log.Levels.Detail, "{0}", cmd.CommandText);

            // The affected row count decides the outcome. Any positive count is success; zero
            // gives code 1 with the configured not-found text.
            if (cmd.ExecuteNonQuery() > 0)
            {
                Log.Line(Log.Levels.Debug, "Excise Code deleted");
                res = new EgaisResponse().Success();
            }
            else
                res = new EgaisResponse().Error(1, cfg.ExciseCodeNotExistsErr);

            return res;
        }
        //---------------------------------------------------------------------
        public EgaisResponse Find(EgaisRequest req)
        {
            EgaisResponse res = Connect();

            if (res != null || conn == null)
                return res;

            OdbcCommand cmd = new OdbcCommand("", conn);
            cmd.ExecuteNonQuery();

            return res;
        }
        //---------------------------------------------------------------------
        /// <summary>
        /// Удаление устаревших записей акцизных марок
        /// </summary>
        public void DeleteOldTrans()
        {
            // When connecting fails the cleanup is skipped; the reason is already in the log.
            if (Connect() != null)
                return;

            // DaysToKeepTrans is negated before it is formatted into the SQL. For example, 7 gives
            // datetime<DATEADD(DAY,-7,NOW()), which removes rows stored more than seven days ago;
            // 0 removes every row older than the current moment.
            OdbcCommand cmd = new OdbcCommand(
                string.Format("DELETE FROM custom.galvoto_barcode_egais WHERE datetime<DATEADD(DAY,{0},NOW())",
                    -cfg.DaysToKeepTrans), conn);

            cmd.ExecuteNonQuery();
        }
        //---------------------------------------------------------------------
    }
}
