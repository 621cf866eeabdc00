/*
 * Service that takes messages from PMS channels and turns them into database inserts and deletes.
 * The constructor reads SeldeRio.xml into cfg. OnStart connects the database, starts the main
 * thread, opens the channels and starts the background thread. Received messages are queued as
 * Commands; the main thread dispatches them to db and sends each reply back through the channel it
 * came from. initState holds the last configuration or connection outcome and controls whether
 * commands run or get an error reply. Editing the config file reloads it and reconnects when
 * database settings change.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Threading;
using GALVOTO.WELVAVIO.PMS;
using GALVOTO.WELVAVIO.Utilities;

namespace SeldeRio
{
    public class EgaisService : ServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Stays null when the configuration could not be read, and OnStart then refuses to start.
        /// </summary>
        public Config  cfg;
        private bool running;
        private Thread MainThread;
        private Thread BackgroundThread;
        private CommandQueue mainQueue;
        private PmsChannel[] mic;
        /// <summary>
        /// Null until a configuration error or connection result is recorded. While it holds an
        /// error, the main thread reconnects before each command.
        /// </summary>
        private EgaisResponse initState;
        /// <summary>
        /// Used as the lock object in Insert, Delete and the background cleanup, so database calls
        /// from those threads do not overlap.
        /// </summary>
        private IEgaisDb db;

        protected override void Dispose(bool disposing)
        {
          if (disposing && (components != null)) components.Dispose();
          base.Dispose(disposing);
        }

        #region Component Designer generated code
        /// <summary> 
        ///  Требуемый метод конструктора.
        ///  Не изменяйте содержимое метода при помощи редактора кода.
        /// </summary>
        private void InitializeComponent()
        {
          components = new System.ComponentModel.Container();
          this.ServiceName = "Service1";
        }
        #endregion

        public string progInfo = "GALVOTO EGAIS Service. Build: 21-11-2018";

// Protys

      [DllImport("wtsapi32.dll", SetLastError = true)]
      static extern int WTSEnumerateSessions(
            IntPtr hServer,
            int Reserved,
            int Version,
            ref IntPtr ppSessionInfo,
            ref int pCount);
      
      [DllImport("wtsapi32.dll")]
      static extern void WTSFreeMemory(IntPtr pMemory);
      
      [DllImport("wtsapi32.dll", SetLastError = true)]
      static extern bool WTSSendMessage(
         IntPtr hServer,
         int SessionId,
         String pTitle,
         int TitleLength,
         String pMessage,
         int MessageLength,
         int Style,
         int Timeout,
         out int pResponse,
         bool bWait);
      
      /// <summary>
      /// Matches one record of the array returned by WTSEnumerateSessions; ShowMessage walks that
      /// array by adding this struct's marshalled size.
      /// </summary>
      private struct WTS_SESSION_INFO
       {
           public Int32 SessionID;
           [MarshalAs(UnmanagedType.LPStr)] 
           public String pWinStationName;
           public int State;
       };



//  Custom funcs

        public EgaisService()
        {
            // Any reader error is kept in initState so OnStart can log or report it, and LastError
            // is cleared so later reads start fresh.
            InitializeComponent();
            initState = null;
            db = null;
            LoadConfig();
            if (string.IsNullOrEmpty(ConfigXml.LastError) == false) {
                initState = new EgaisResponse(-1, "ConfigXML: {0}", ConfigXml.LastError);
                ConfigXml.LastError = null;
            }
        }

        protected override void OnStart(string[] args)
        {
            try {
                // Points the working directory at the executable's folder so relative paths
                // resolve there.
                System.IO.Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName));
                Log.Line(1, "{0} version: {1}", progInfo, Assembly.GetExecutingAssembly().GetName().Version);
                Log.Line(1, "LogLevel={0}", Log.Level);
                // Without settings there is no port to serve, so the start fails with the reason
                // before any thread is started.
                if (cfg == null)  throw new InvalidOperationException(initState.ErrorText);

                mainQueue = new CommandQueue();
                running = true;

                // Connects only when no configuration error is pending; an error stays in
                // initState and is logged below.
                if (initState == null) {  initState = DbConnection();  }
                if (initState != null)  Log.Line(1, initState.ErrorText);

                MainThread = new Thread(new ThreadStart(MainThreadProc));
                MainThread.Start();

                Thread.Sleep(1000);
                
                PmsStart();

                BackgroundThread = new Thread(new ThreadStart(BackgroundThreadProc));
                BackgroundThread.Start();

                // Success is set only if nothing was recorded, so an earlier error stays and the
                // main thread keeps retrying the connection.
                if (initState == null)  initState = new EgaisResponse().Success();
            }
            catch(Exception ex) {
                Log.Line(1, "!!! OnStart Exception:\r\n{0}", ex);
                ShowMessage(ex.ToString());
                throw;
            }
        }


// DB funcs

        private EgaisResponse DbConnection()
        {
            EgaisResponse resp = null;
            
            // Any previous connection is closed before a new one is chosen, so a failed reconnect
            // leaves db null.
            if(db != null)  db.Disconnect();
            db = null;

            // DbType is matched case-insensitively by substring, so "Sybase" picks OdbcDb and
            // "Oracle" picks OracleDb. An unknown type returns error code 1 and leaves db null.
            // Callers treat a null result as success.
            if      (cfg.DbType.ToLower().Contains("odbc") || cfg.DbType.ToLower().Contains("sy")) { db = new OdbcDb(); }
            else if (cfg.DbType.ToLower().Contains("oracle")) { db = new OracleDb(); }
            else if (cfg.DbType.ToLower().Contains("mssql"))  { db = new MsSqlDb(); }
            else {  resp = new EgaisResponse(1, "{0}: {1}!", cfg.UnknownDbErr, cfg.DbType);  }

            if (db != null)  resp = db.Connect(cfg);
            
            return resp;
        }



// Misc funcs

        protected override void OnStop()
        {
          try {
            Log.Line(1, "Service stopping");
            running = false;

            // Shutdown starts with the background thread because it uses db; it is aborted after 5
            // s. Then the channels stop, the queue stops and the main thread is joined. Only after
            // that is the database disconnected and the log closed.
            if (BackgroundThread.Join(5000) == false) BackgroundThread.Abort();
            PmsStop();

            mainQueue.Stop();
            if (MainThread.Join(5000) == false) MainThread.Abort();

            if (db != null) db.Disconnect();

            Log.Line(1, "Service stopped");
            Log.Line(1, "Bye\r\n");
            Log.Close();
          }
          catch(Exception ex) {
            Log.Line(1, "!!! OnStop Exception:\r\n{0}", ex);
            ShowMessage(ex.ToString());
          }
        }

// Threads procs


        private void MainThreadProc()
        {
            Log.Line(1, "MainThread start");

            while(running) {
                try {
                    Command cmd = mainQueue.Dequeue();
                    Command cmdr = null;

                    // A null from Dequeue ends the loop.
                    if(cmd == null) break;
                    // While db is missing or the last state is an error, every incoming command
                    // triggers a reconnect, so a database that returns is picked up on the next
                    // message.
                    if(db == null || (initState != null && initState.IsError)) initState = DbConnection() ?? new EgaisResponse().Success();

                    if(cmd.IsValid) {
                        Log.Line(3, "*** Command: {0}", cmd.Name);

                        // Commands run only when the state is success. Otherwise the command is
                        // answered with the stored error text, or a generic init error when no
                        // state exists.
                        if(initState != null && initState.IsSuccess) {
                            switch(cmd.Name) {
                                case "Test"   : cmdr = TestCommand(cmd);   break;
                                case "Insert" : cmdr = InsertCommand(cmd); break;
                                case "Delete" : cmdr = DeleteCommand(cmd); break;
                                default       : cmdr = cmd;
                                                cmdr.Data = EgaisResponse.Err(1, "Unknown command: {0}", cmd.Name);
                                                break;
                            }
                        }
                        else {
                            cmdr = cmd;
                            if(initState != null) cmdr.Data = initState.ToString();
                            else cmdr.Data = EgaisResponse.Err(-1, "{0}!", cfg.ServiceInitErr);
                        }
                        // Handlers return null for empty data, and then no reply is sent. Replies
                        // reach the peer only when the command's source is a PmsChannel.
                        if(cmdr != null && cmdr.Source is PmsChannel)  {
                            PmsChannel mic = cmdr.Source as PmsChannel;
                            mic.Send(cmdr.Message);
                        }
                    }
                    else  Log.Line(1, "*** Wrong PMS message!!!");

                }
                catch(Exception ex) {
                    Log.Line(1, "!!! MainThread Exception:\r\n{0}", ex);
                    ShowMessage(ex.Message);
                }
            }

            Log.Line(1, "MainThread exit");
        }


        private Command TestCommand(Command cmd)
        {
            EgaisResponse resp = new EgaisResponse();

            if(cmd.Data != null) {
                Log.Line(3, "*** Data: {0}", cmd.Data);
                // The request is only built, not used; any command with data is answered with code
                // 0 and "OK".
                EgaisRequest req = new EgaisRequest(cmd.Data);  // Test

                resp.ErrorCode = 0;
                resp.ErrorText = "OK";
            }
            else {
                Log.Line(1, "*** Empty command data!!!");
                return null;
            }
            cmd.Data = resp.ToString();

            return cmd;
        }

        private Command InsertCommand(Command cmd)
        {
            EgaisRequest req = null;
            EgaisResponse resp = new EgaisResponse();

            if (cmd.Data != null) {
                // Holds the db lock so the insert does not overlap the background cleanup or a
                // delete.
                lock(db) {
                  Log.Line(3, "*** Data: {0}", cmd.Data);
                  req = new EgaisRequest(cmd.Data);
                  resp = db.Insert(req);
                  cmd.Data = resp.ToString();
                }
                return cmd;
            }
            else {
                Log.Line(1, "*** Empty command data!!!");
                // Returning null means the main thread sends no reply.
                return null;
            }
        }

        private Command DeleteCommand(Command cmd)
        {
            EgaisRequest req = null;
            EgaisResponse resp = new EgaisResponse();

            if (cmd.Data != null) {
                lock(db) {
                  Log.Line(3, "*** Data: {0}", cmd.Data);
                  req = new EgaisRequest(cmd.Data);
                  resp = db.Delete(req);
                  cmd.Data = resp.ToString();
                }
                return cmd;
            }
            else {
                Log.Line(1, "*** Empty command data!!!");
                return null;
            }
        }

        private void BackgroundThreadProc()
        {
            Log.Line(1, "BackgroundThread start");

            DateTime dt = DateTime.Now;
            int ch = dt.Hour;
            int cd = 0;

            while(running) {
                try {
                    if(db != null) {
                        // Checks at most every 5 minutes, and cleans up only when the clock hour
                        // has changed since the last cleanup. For example, started at 10:58, the
                        // 11:03 check runs it (hour 11 against 10), and the next run comes with
                        // the first check after 12:00.
                        if(DateTime.Now.Subtract(new TimeSpan(0,5,0)) > dt) {  // Every 5 min
                            lock(db) {
                                dt = DateTime.Now;
                                if(ch != dt.Hour) {
                                    Log.Line(5, "BT: Remove old transactions");
                                    db.DeleteOldTrans();
                                    ch = dt.Hour;
                                    if(cd != dt.Day) {
                                        cd = dt.Day;
                                    }
                                }
                            }
                        }
                    }


                    // Sleeps one second in 10 ms slices so a stop is noticed quickly.
                    for(int i = 0; running && i < 100; i++ ) System.Threading.Thread.Sleep(10);

                }
                catch(Exception ex) {
                    Log.Line(1, "!!! BackgroundThread Exception:\r\n{0}", ex);
                    // After a failure the connection is dropped and the thread pauses about 10 s
                    // before trying again.
                    db.Disconnect();
                    for(int i = 0; running && i < 1000; i++ ) System.Threading.Thread.Sleep(10);
                }
            }

            Log.Line(1, "BackgroundThread exit");
        }


// PMS funcs

        private void PmsStart()
        {
            // MaxConnections channels all share one port. The prefix is "mic: " for one channel,
            // or "m00: ", "m01: " and so on for several.
            mic = new PmsChannel[cfg.MaxConnections];
            for (int i = 0; i < mic.Length; i++) {
              mic[i] = new PmsChannel(cfg.PmsPort);
              if(mic.Length == 1) mic[i].Prefix = "mic: ";
              else mic[i].Prefix = "m" + i.ToString("00") + ": ";
              mic[i].rx = "==>";
              mic[i].tx = "<==";
              mic[i].ConnectEvent += new GALVOTO.WELVAVIO.Network.ConnectionDelegate(OnMicrosConnect);
              mic[i].RecvEvent += new PmsRecvDelegate(OnMessageReceived);
            }

            // Only the first channel is started here; OnMicrosConnect starts the next idle one
            // each time a peer connects.
            mic[0].Start();
        }

        private void PmsStop()
        {
            foreach(PmsChannel m in mic) {
                if(m.IsRunning) m.Stop();
            }
        }

        private void OnMicrosConnect(object sender)
        {
          PmsChannel src = sender as PmsChannel;
          
          // Other channels connected to the same peer address are stopped, leaving one channel per
          // peer. Then the first channel not running is started to wait for the next connection.
          for (int i = 0; i < mic.Length; i++) {
            if(mic[i] != src && mic[i].PeerAddress == src.PeerAddress)        mic[i].Stop();
          }

          for (int i = 0; i < mic.Length; i++) {
            if (mic[i].IsRunning == false) { mic[i].Start(); return; }
          }
        }

        private void OnMessageReceived(object sender, EnhancedPmsMessage msg) {
            // Messages with no fields are dropped without a reply.
            if(msg != null && msg.Fields != null && msg.Fields.Length > 0) mainQueue.Enqueue(new Command(sender, msg));
        }

        private void OnResponseEnqueued(object sender, Command cmd) {
            CommandQueue cq = sender as CommandQueue;
            if(cq != null) cmd = cq.Dequeue();
        }

//Misc subs

        private void ShowMessage(string msg) {
            int sessionID = -1;
            int sessions = 0;
            IntPtr sessionInfo = IntPtr.Zero;
            // A configured timeout of 0 turns user messages off.
            if(cfg != null && cfg.ShowErrorsTimeout == 0)  return;
            
            try {
              int res = WTSEnumerateSessions(IntPtr.Zero, 0, 1, ref sessionInfo, ref sessions);
              if(res != 0) {
                  // The returned array is walked by pointer, advancing by the struct size for each
                  // session, and freed once the loop ends.
                  Int64 current = (Int64)sessionInfo;
                  for (int i = 0; i < sessions; i++)
                  {
                      WTS_SESSION_INFO si = (WTS_SESSION_INFO)Marshal.PtrToStructure((System.IntPtr)current, typeof(WTS_SESSION_INFO));
                      Log.Line(8, "Session: id={0} name={1} state={2}", si.SessionID, si.pWinStationName, si.State);
                      // Keeps the last session whose state is 0.
                      if (si.State == 0) sessionID = si.SessionID;
                      current += Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                  }
                  WTSFreeMemory(sessionInfo);
                  // Session 0 is used only on OS major versions below 6; otherwise a positive
                  // session id is needed.
                  if (sessionID > 0 || (sessionID == 0 && Environment.OSVersion.Version.Major < 6)) {
                      res = 0;
                      if(cfg != null) {
                          if(cfg.ShowErrorsTimeout < 0) cfg.ShowErrorsTimeout = 0;
                          Log.Line(3, "Show user message on SessionID={0}{1}", sessionID, 
                                   cfg.ShowErrorsTimeout == 0 ? "" : " with timeout of " + cfg.ShowErrorsTimeout.ToString() + " sec");
                          // The title length 13 matches "GALVOTO EGAIS". A negative configured
                          // timeout is reset to 0, and without a config 30 seconds is used. The
                          // call waits for the user's response, which is then logged.
                          WTSSendMessage(IntPtr.Zero, sessionID, "GALVOTO EGAIS", 13, msg, msg.Length, 16, cfg.ShowErrorsTimeout, out res, true);
                      }
                      else {
                          Log.Line(3, "Show user message on SessionID={0} with default timeout", sessionID);
                          WTSSendMessage(IntPtr.Zero, sessionID, "GALVOTO EGAIS", 13, msg, msg.Length, 16, 30, out res, true);
                      }
                      Log.Line(3, "User response is: {0}", res);
                  }
              }
            }
            catch { }
        }


        private Config LoadConfig() {
            try {
                // A missing file is created only on the first successful read. The flag is turned
                // off afterwards, so reloads do not create the file.
                ConfigXml.CreateFileIfNotExist = true;
                cfg = (Config)ConfigXml.Read(typeof(Config), "SeldeRio.xml");
                if(cfg != null) {
                    cfg.Verify();
                    cfg.ChangeEvent += new GALVOTO.WELVAVIO.Utilities.ConfigXml.EventHandler(OnConfigChanged);
                    ConfigXml.CreateFileIfNotExist = false;
                }
            }
            catch (Exception ex) {
                ShowMessage(ex.Message);
            }
            return cfg;
        }


        private void OnConfigChanged() {
            if(cfg == null) return;
            
            Log.Line(1, "Config changed:");
            Config earlier = cfg;
            Config read = null;
            // The file may still be mid-write when the change event fires, so the read is retried
            // up to 100 times, 10 ms apart, for about 1 s in all. Other threads keep the earlier
            // settings meanwhile.
            for ( int i = 0; i < 100; i++ ) {
                System.Threading.Thread.Sleep(10);
                read = (Config)ConfigXml.Read(typeof(Config), "SeldeRio.xml");
                if (read != null) break;
            }
            if(read == null) { 
                if (string.IsNullOrEmpty(ConfigXml.LastError) == false) {
                    Log.Line(1, "ConfigXML: {0}", ConfigXml.LastError);
                    ConfigXml.LastError = null;
                }
                return; 
            }
            
            // Other threads keep using the earlier config until the new one is verified and
            // swapped in.
            read.Verify();
            cfg = read;
            // The new level is logged only when the configured level changed and Log.Level no
            // longer equals the earlier setting.
            if (cfg.Logger.LogLevel != earlier.Logger.LogLevel && Log.Level != earlier.Logger.LogLevel) Log.Line(1, "New LogLevel: {0}", Log.Level);
            if(cfg.PmsPort != earlier.PmsPort) Log.Line(1, "New PmsPort: {0}", cfg.PmsPort);

            // Any change to a database setting reconnects. A null result counts as success, and an
            // error state makes the main thread retry.
            if (cfg.DbType != earlier.DbType || cfg.ConnectionString != earlier.ConnectionString || 
                cfg.Driver != earlier.Driver || cfg.Host != earlier.Host || 
                cfg.Database != earlier.Database || cfg.User != earlier.User || cfg.Pass != earlier.Pass) initState = DbConnection() ?? new EgaisResponse().Success();
        }
    }
}
