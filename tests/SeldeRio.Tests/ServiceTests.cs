/*
 * Runs the service end to end. Each test writes a Config to SeldeRio.xml in the working folder and
 * starts a Service subclass that reads it. Terminals are PmsChannel clients that send commands,
 * and Scalar checks the database through its own ODBC connection. Talk wraps the usual path: start
 * the service, connect one terminal, run the body, then stop the terminal and halt the service
 * even when the body fails.
 */
using System;
using System.Data.Odbc;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using GALVOTO.WELVAVIO.PMS;
using GALVOTO.WELVAVIO.Utilities;
using Xunit;

namespace SeldeRio.Tests
{
    /// <summary>
    /// The service end to end: the real EgaisService on the database stand-in (stubs/pos-db.sql),
    /// with the project's own PmsChannel as the terminal.
    /// </summary>
    public class ServiceTests
    {
        /// <summary>
        /// The service and Scalar use the same connection string, so Scalar sees the rows the
        /// service writes.
        /// </summary>
        public const string Dsn = "DRIVER={MariaDB Unicode};SERVER=127.0.0.1;DATABASE=pos;UID=selderio;PWD=selderio";

        class Service : EgaisService
        {
            /// <summary>
            /// Calls the service's start hook directly, so tests run it without installing it as a
            /// service.
            /// </summary>
            public void Start() { OnStart(null); }

            // cfg is dropped after the stop, so this service ignores later writes of the settings.
            public void Halt() { OnStop(); cfg = null; }
        }

        public static int SparePort()
        {
            // Binding port 0 lets the system pick a free port, which is read back and released for
            // the test to use.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public static Config Settings(string dbType, int port)
        {
            return new Config { DbType = dbType, ConnectionString = Dsn, PmsPort = port };
        }

        static Service Run(Config cfg)
        {
            Log.Enabled = true;
            // The service takes its settings from this file, so it must be written before the
            // start.
            ConfigXml.Write(cfg, "SeldeRio.xml");
            Service svc = new Service();
            svc.Start();
            return svc;
        }

        static PmsChannel Terminal(int port)
        {
            PmsChannel t = new PmsChannel("127.0.0.1:" + port);
            t.Start();
            // A connect before the next channel listens is refused, and tried again after 5 s.
            Assert.True(t.WaitForConnect(10000));
            t.Receive(0);
            return t;
        }

        /// <summary>
        /// Runs the service with the given DbType and one terminal connected to it, then stops both.
        /// </summary>
        static void Talk(string dbType, Action<Service, PmsChannel> talk)
        {
            Talk(Settings(dbType, SparePort()), talk);
        }

        static void Talk(Config cfg, Action<Service, PmsChannel> talk)
        {
            Service svc = Run(cfg);
            PmsChannel t = Terminal(cfg.PmsPort);
            try
            {
                talk(svc, t);
            }
            finally
            {
                t.Stop();
                svc.Halt();
            }
        }

        /// <summary>
        /// Sends a command and waits for its reply, taken as the service takes messages: from RecvEvent.
        /// </summary>
        static string Ask(PmsChannel t, string name, string data)
        {
            EnhancedPmsMessage reply = null;
            ManualResetEvent got = new ManualResetEvent(false);
            PmsRecvDelegate take = (s, m) => { reply = m; got.Set(); };
            // The handler is added before Send so a quick reply is not missed, and removed after
            // so later replies cannot overwrite reply.
            t.RecvEvent += take;
            t.Send(new EnhancedPmsMessage(1, "", 1, new string[] { name, data }));
            // After 3 s without a reply, Ask returns null instead of throwing.
            got.WaitOne(3000);
            t.RecvEvent -= take;
            return reply == null ? null : new Command(t, reply).Data;
        }

        public static object Scalar(string sql, string code)
        {
            using (OdbcConnection conn = new OdbcConnection(Dsn))
            {
                conn.Open();
                OdbcCommand cmd = new OdbcCommand(sql, conn);
                // ODBC binds parameters by position to the ? marker, so the parameter's name does
                // not matter.
                if (code != null) cmd.Parameters.AddWithValue("@code", code);
                return cmd.ExecuteScalar();
            }
        }

        static string Code(string code)
        {
            return "{\"rvc\":\"1\",\"uws\":\"2\",\"employee\":\"3\",\"excisecode\":\"" + code + "\"}";
        }

        const string OdbcRow = "SELECT COUNT(*) FROM custom.galvoto_barcode_egais WHERE excise_code=?";
        const string OK = "{\"errorCode\":0,\"errorText\":\"OK\"}";

        [Fact]
        public void TerminalTestsInsertsAndDeletesACode()
        {
            string code = Guid.NewGuid().ToString("N");
            Talk("odbc", (svc, t) =>
            {
                Assert.Equal(OK, Ask(t, "Test", "{\"uws\":\"2\"}"));

                Assert.Equal(OK, Ask(t, "Insert", Code(code)));
                Assert.Equal(1L, Convert.ToInt64(Scalar(OdbcRow, code)));
                Assert.Equal("{\"errorCode\":1,\"errorText\":\"Excise Code already exists\"}", Ask(t, "Insert", Code(code)));

                Assert.Equal(OK, Ask(t, "Delete", Code(code)));
                Assert.Equal(0L, Convert.ToInt64(Scalar(OdbcRow, code)));
                Assert.Equal("{\"errorCode\":1,\"errorText\":\"Excise Code does't exists\"}", Ask(t, "Delete", Code(code)));
            });
        }

        [Fact]
        public void ReloadToAnotherDbTypeKeepsServing()
        {
            string code = Guid.NewGuid().ToString("N");
            Talk("odbc", (svc, t) =>
            {
                // Writing the file while the service runs makes it load the new settings. The loop
                // polls for up to 10 s, allowing for svc.cfg to be null during the reload.
                ConfigXml.Write(Settings("oracle", svc.cfg.PmsPort), "SeldeRio.xml");
                for (int i = 0; i < 100 && (svc.cfg == null || svc.cfg.DbType != "oracle"); i++)
                    Thread.Sleep(100);
                Assert.Equal("oracle", svc.cfg.DbType);
                // The reconnect follows the new settings at once.
                Thread.Sleep(1000);

                Assert.Equal(OK, Ask(t, "Insert", Code(code)));
                // The row is in the table OracleDb uses, which shows that the new type serves the
                // command.
                Assert.Equal(1L, Convert.ToInt64(Scalar("SELECT COUNT(*) FROM GALVOTO_DEV.GALVOTO_BARCODE_EGAIS WHERE EXCISE_CODE=?", code)));
            });
        }

        [Fact]
        public void ConnectThatFailedAtStartIsTriedAgainBeforeTheNextCommand()
        {
            // The database custom lacks the sysobjects view that the connect reads, until it is made.
            Scalar("DROP VIEW IF EXISTS custom.sysobjects", null);
            Config cfg = Settings("odbc", SparePort());
            cfg.ConnectionString = Dsn.Replace("DATABASE=pos", "DATABASE=custom");
            Talk(cfg, (svc, t) =>
            {
                // The service answers with the same -7 a failed open gives, instead of dropping
                // the command.
                Assert.StartsWith("{\"errorCode\":-7,", Ask(t, "Test", "{}"));
                Scalar("CREATE VIEW custom.sysobjects AS SELECT * FROM pos.sysobjects", null);
                // There is no restart in between: the second Test connects again and succeeds once
                // the view exists.
                Assert.Equal(OK, Ask(t, "Test", "{}"));
            });
            // Runs only when the body passed; a view left by a failed run is dropped by the DROP
            // VIEW IF EXISTS at the start.
            Scalar("DROP VIEW custom.sysobjects", null);
        }

        [Fact]
        public void UnknownCommandIsRefusedAndEmptyDataGetsNoReply()
        {
            Talk("odbc", (svc, t) =>
            {
                Assert.Equal("{\"errorCode\":1,\"errorText\":\"Unknown command: Find\"}", Ask(t, "Find", "{}"));
                // A command with empty data gets no reply at all, so Ask waits out its 3 s and
                // returns null.
                Assert.Null(Ask(t, "Test", ""));
                // The replies above came while no Receive waited; the next Receive waits for its own.
                Task<PmsEventArgs> next = Task.Run(() => t.Receive(3000));
                // The pause lets Receive start waiting before the command goes out.
                Thread.Sleep(300);
                t.Send(new EnhancedPmsMessage(1, "", 1, new string[] { "Test", "{}" }));
                Assert.NotNull(next.Result);
            });
        }

        [Fact]
        public void UnknownDbTypeRefusesEveryCommand()
        {
            Talk("db2", (svc, t) =>
            {
                Assert.Equal("{\"errorCode\":1,\"errorText\":\"Unknown DB type: db2!\"}", Ask(t, "Test", "{}"));
                Assert.Equal("{\"errorCode\":1,\"errorText\":\"Unknown DB type: db2!\"}", Ask(t, "Insert", Code("22N")));
            });
        }

        [Fact]
        public void PingComesBack()
        {
            int port = SparePort();
            Service svc = Run(Settings("odbc", port));
            try
            {
                // The first channel starts listening on its own thread, a moment after the start.
                TcpClient c = null;
                // Up to 31 tries 100 ms apart: once i reaches 30 the filter lets the
                // SocketException through, so the test fails rather than looping.
                for (int i = 0; c == null; i++)
                    try { c = new TcpClient("127.0.0.1", port); }
                    catch (SocketException) when (i < 30) { Thread.Sleep(100); }
                using (c)
                {
                    // The ping goes out as code page 1251 bytes on a bare socket, with no
                    // PmsChannel on this side.
                    byte[] ping = Encoding.GetEncoding(1251).GetBytes(new PmsEventArgs().ToString());
                    c.ReceiveTimeout = 3000;
                    c.GetStream().Write(ping, 0, ping.Length);
                    Assert.True(PmsTests.Read(c.GetStream()).IsPing);
                }
            }
            finally
            {
                svc.Halt();
            }
        }

        [Fact]
        public void NextChannelServesASecondTerminalAndAReconnectStopsTheOld()
        {
            int port = SparePort();
            Service svc = Run(Settings("odbc", port));
            PmsChannel t1 = Terminal(port);
            PmsChannel t2 = null;
            try
            {
                Assert.Equal(OK, Ask(t1, "Test", "{}"));
                t2 = Terminal(port);
                Assert.Equal(OK, Ask(t2, "Test", "{}"));
                // Both come from 127.0.0.1, so the second is a reconnect of the first.
                for (int i = 0; i < 30 && t1.IsConnected; i++)
                    Thread.Sleep(100);
                // The second terminal comes from the same address, so the service drops t1 within
                // about 3 s.
                Assert.False(t1.IsConnected);
            }
            finally
            {
                t1.Stop();
                if (t2 != null) t2.Stop();
                svc.Halt();
            }
        }
    }
}
