/*
 * Static asynchronous file logger. Line filters a message by level, stamps it with the time,
 * formats it and queues it. A writer thread, started on first use, takes lines off the queue in
 * batches and appends them to the file. When the file reaches RotateSize kilobytes, the writer
 * shifts numbered copies before it continues. All settings are static fields shared by every
 * caller and read live by the writer thread. Flush waits for the queue to empty. Close disables
 * logging, flushes and stops the thread, so it is the last call.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Collections;
using System.Globalization;

namespace GALVOTO.WELVAVIO.Utilities
{
  public static class Log
  {
    /// <summary>
    /// Named levels for Line, within Level's 0..9 range.
    /// </summary>
    public static class Levels
    {
      public const int Norm   = 1;
      public const int Debug  = 4;
      public const int Detail = 5;
      public const int Max    = 9;
    }

#region Public properties

    public static string Name  { 
      get { 
        // With no name set, the log goes beside the executing assembly with its extension swapped,
        // so svc.exe gives svc.log. The field stays null until Line or the setter fills it.
        if(log_fname == null) return Path.ChangeExtension(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName, ".log");
        return(log_fname);
      }
      set {
        // Null or empty names are ignored and the current file is kept.
        if(value == null || value == "") return;
        string dir = Path.GetDirectoryName(value);
        // A name that has a directory is used as given. A bare name is placed in the assembly's
        // folder, so "trace" becomes "<assembly folder>\trace.log" after the extension check
        // below.
        if(dir != null && dir.Length > 0) log_fname = value;
        else log_fname = Path.GetDirectoryName(Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName) +
          Path.DirectorySeparatorChar + value;
        if(!Path.HasExtension(log_fname)) log_fname += ".log";
      }
    }

    public static int Level {
      get { return(log_level); }
      set { 
        log_level = value; 
        // Clamped to 0..9, so 12 becomes 9 and -3 becomes 0. At 0, Line writes nothing at any
        // level.
        if(log_level < 0) log_level = 0;
        if(log_level > 9) log_level = 9;
      }
    }


    public static bool MilliSec {
      get { return(log_millisec); }
      set { log_millisec = value; }
    }

    public static ThreadPriority Priority {
      get { return(priority); }
      set { priority = value;  }
    }
    
    public static Encoding Encoding {
      get { return(encoding); }
      set { encoding = value;  }
    }

    public static string CodePage {
      get { return(encoding.WebName); }
      set { 
        if(value != null && value.Length > 0) {
          try {
            // Three attempts are made in order: a numeric code page, then an encoding name, then
            // the name with a hyphen inserted. If all three fail, the current encoding is kept.
            encoding = Encoding.GetEncoding(Int32.Parse(value));
          }
          catch {
            try {
              encoding = Encoding.GetEncoding(value);
            }
            catch {
              try {
                // Scans back over trailing digits and inserts a hyphen after the letter before
                // them, so "utf8" stops at 'f' (index 2) and becomes "utf-8". A name with no
                // trailing digits, or whose digits follow a non-letter, is left as it is.
                for (int i = value.Length - 1; i > 0; i--)
                {
                  if(Char.IsDigit(value[i]) == false) {
                    if(i < value.Length - 1 && Char.IsLetter(value[i])) encoding = Encoding.GetEncoding(value.Insert(i+1, "-"));
                    break;
                  }
                }
              }
              catch {
              }
            }
          }
        }
      }
    }

    public static int RotateSize {
      get { return(rotate_size); }
      set { 
        // Measured in kilobytes, since the writer multiplies it by 1024. Any negative value
        // becomes -1, which turns rotation off, and 0 becomes 1 KB.
        rotate_size = value;
        if(rotate_size < 0) rotate_size = -1;
        if(rotate_size == 0) rotate_size = 1;
      }
    }

    public static int RotateCount {
      get { return(rotate_count); }
      set { 
        // Values below 1 become 0, which also turns rotation off. At most 1000 numbered copies are
        // kept.
        rotate_count = value;
        if(rotate_count < 1) rotate_count = 0;
        if(rotate_count > 1000) rotate_count = 1000;
      }
    }

    public static bool Enabled {
      get { return(log_enabled); }
      set { log_enabled = value;  }
    }

#endregion

    public static void Line(int level, string line, params object[] args)
    {
      // The message is dropped before formatting when logging is disabled, the level is 0, or the
      // line's level is above it; with Level 4, a level-5 line is skipped.
      if(log_enabled == false || log_level == 0 || level > log_level) return;
      // Fills the name first because the lock below needs a non-null object; that lock also lets
      // only one caller start the writer thread.
      if(log_fname == null) log_fname = Name;
      lock(log_fname) {
        if(log_thread == null) StartLogWriter();
        lock(log_queue) {
          DateTime dt = DateTime.Now;
          // The line is a composite format string filled from args, with the timestamp put in
          // front before formatting. The queue lock keeps this enqueue apart from the writer's
          // dequeue.
          if(log_millisec) log_queue.Enqueue(
                String.Format(dt.ToString("dd-MM-yyyy HH:mm:ss") + "." + dt.Millisecond.ToString("000") + 
                " " + line, args));
          else log_queue.Enqueue(String.Format(dt.ToString("dd-MM-yyyy HH:mm:ss ") + line, args));
        }
      }
      // Signalled outside the locks; it wakes the writer if it is waiting on an empty queue.
      log_event.Set();
    }


    private static void LogWriter()
    {
      StreamWriter sw = null;
      StringBuilder sb = new StringBuilder(buf_size);

      // After StopLogWriter clears log_running, the loop still runs until the queue is empty, so
      // lines queued before the stop are written.
      while(log_running || log_queue.Count > 0 ) {
        if(log_queue.Count == 0) log_event.WaitOne();
        if(log_queue.Count > 0) {
          try {
            long length = 0;
            while(log_queue.Count > 0) {
              if(log_queue.Count > queue_len) queue_len = log_queue.Count;
              // The file is opened for append once per batch and closed after it, so it is not
              // held open between batches.
              if(sw == null) sw = new StreamWriter( new FileStream(log_fname, FileMode.Append), encoding );
              // Before each dequeue, the file's byte length plus the buffered character count is
              // checked against the limit; with RotateSize 10240 that limit is 10,485,760. When it
              // is passed, the buffer is flushed, a continuation marker ends the file and
              // RotateLogs shifts the copies.
              if(sw != null && rotate_size > 0 && rotate_count > 0) {
                length = sw.BaseStream.Length;
                if(length + sb.Length > rotate_size*1024) {
                  if(sb.Length > 0) sw.Write(sb.ToString());
                  sb.Length = 0;
                  sw.WriteLine("...see continuation");
                  sw.Close(); sw = null;
                  RotateLogs();
                }
              }
              lock(log_queue) {sb.Append((string)log_queue.Dequeue());}
              sb.Append("\r\n");
            }
            if(sb.Length > 0) {
              if(sw == null) sw = new StreamWriter( new FileStream(log_fname, FileMode.Append), encoding );
              if(sw != null) sw.Write(sb.ToString());
              // buf_size and queue_len only record the largest buffer and queue seen; Info reports
              // them.
              if(sb.Capacity > buf_size) buf_size = sb.Capacity;
            }
            if(sw != null) sw.Close();
            sw = null;
            sb.Length = 0;
          }
          catch {
            // If the file cannot be opened or written, the writer closes it and pauses 5 s before
            // trying again with the lines it holds.
            try { if(sw != null) sw.Close(); } catch { }
            sw = null;
            Thread.Sleep(5000);
          }
        }
      }
    }

    private static void RotateLogs()
    {
      string fname;
      for ( int i=rotate_count-1; i >= 0 ; i-- ){
        try {
          // Each copy's name is the log name with its last character replaced by the index. With
          // "svc.log" and RotateCount 3, svc.lo2 is deleted and svc.lo1 is moved to it, then
          // svc.lo0 moves to svc.lo1, then svc.log moves to svc.lo0. A failing step, such as a
          // missing copy, is ignored and the rest still run.
          fname = log_fname.Remove(log_fname.Length - 1, 1) + i.ToString();
          if(i > 0) {
            string fn = log_fname.Remove(log_fname.Length - 1, 1) + (i-1).ToString();
            File.Delete(fname);
            File.Move(fn, fname);
          }
          else
            File.Move(log_fname, fname);
        }
        catch {
        }
      }
    }

    private static void StartLogWriter()
    {
      // Creates the thread only while none exists; it takes the Priority value current at that
      // moment.
      if (log_thread == null) {
        log_running = true;
        log_thread = new Thread(new ThreadStart(LogWriter));
        log_thread.Name = "LogWriter";
        log_thread.Priority = priority;
        log_thread.Start();
      }
    }


    private static void StopLogWriter()
    {
      // Clearing the flag and signalling lets the writer drain the queue and exit. If it has not
      // finished within one second it is aborted.
      log_running = false;
      log_event.Set();
      if (log_thread != null) {
        if(log_thread.Join(1000) == false) log_thread.Abort();
        log_thread = null;
      }
    }

    public static void Flush()
    {
      // Makes sure a writer exists to drain the queue before waiting on it.
      StartLogWriter();
      if(log_queue.Count > 0 && log_thread != null)
      {
        lock(log_fname) {
          // The writer runs at highest priority while this thread spins with Sleep(0) until the
          // queue is empty. The configured priority is restored afterwards.
          log_thread.Priority = ThreadPriority.Highest;
          log_event.Set();
          // The timer clears the queue after one second, so Flush never waits longer than that on
          // a stalled writer; it is cancelled once the queue is drained.
          TimerCallback timerDelegate = new TimerCallback(o => { lock(log_queue) log_queue.Clear(); });
          Timer       timer = new Timer(timerDelegate, null, 1000, Timeout.Infinite);
          while(log_queue.Count > 0) Thread.Sleep(0);
          timer.Dispose();
          log_thread.Priority = priority;
        }
      }
    }

    public static void Close() {
      // Disabling first stops Line from queuing more lines while the queue is drained and the
      // writer stopped.
      log_enabled = false;
      Flush();
      StopLogWriter();
    }

    public static string ToString() {
      return string.Format("Level={0}, RotateSize={1}, RotateCount={2}", log_level, rotate_size, rotate_count); 
    }

    public static void Info(int level) {
      // Each status line is sent through Line at the given level. Splitting on '\n' gives every
      // line its own timestamp.
      if(level > log_level) return;

      StringBuilder sb = new StringBuilder();
      CultureInfo ci = new CultureInfo("ru-RU");

      sb.AppendFormat(ci, "Logger: {0}\n", log_fname );
      sb.AppendFormat(ci, "Config: Level={0}, MilliSec={1}, RotateSize={2}, RotateCount={3}\n", 
                      log_level, log_millisec, rotate_size, rotate_count);
      sb.AppendFormat(ci, "Status: {0}, {1}, {2} priority\n",
                      log_enabled ? "Enabled" : "Disabled", log_thread == null ? "Stopped" : "Running", 
                      log_thread == null ? "Unknown" : log_thread.Priority.ToString());
      sb.AppendFormat(ci, "Writer: Buffer capacity={0}, Max queue count={1}", buf_size, queue_len);
      
      string[] lines = sb.ToString().Split('\n');
      foreach (string item in lines)  Line(level, item);
    }


    private static string log_fname = null;
    /// <summary>
    /// Defaults are level 4 (Levels.Debug), rotation at 10240 KB with 10 copies, lowest writer
    /// priority and code page 1251.
    /// </summary>
    private static int    log_level = 4;
    private static bool   log_millisec = false;
    private static ThreadPriority priority = ThreadPriority.Lowest;
    private static Encoding  encoding     = Encoding.GetEncoding(1251);
    private static int rotate_size  = 10240;
    private static int rotate_count = 10;
    private static Queue log_queue  = new Queue();
    private static AutoResetEvent log_event = new AutoResetEvent(false);
    private static Thread log_thread = null;
    private static bool log_running = true;
    private static bool log_enabled = true;
    
    private static int buf_size = 4096;
    private static int queue_len = 0;
  }
}
