/*
 * Instance wrapper over the static Log settings. Every property reads or writes Log directly, so
 * all Logger objects share one configuration and Log's clamping applies; for example, LogLevel =
 * 12 reads back as 9.
 */
namespace GALVOTO.WELVAVIO.Utilities
{
    public class Logger
    {
      public Logger() {
      }

      /// <summary>
      /// Assigns level, millisecond flag, rotation size and rotation count in that order, each
      /// through the clamping setters.
      /// </summary>
      public Logger(int ll, bool ms, int rs, int rc) {
        LogLevel    =   ll;
        MilliSec    =   ms;
        RotateSize  =   rs;
        RotateCount =   rc;
      }


      public int LogLevel
      {
          get { return Log.Level; }
          set { Log.Level = value; }
      }

      public bool MilliSec
      {
          get { return Log.MilliSec; }
          set { Log.MilliSec = value; }
      }

      public string CodePage
      {
          get { return Log.CodePage; }
          set { Log.CodePage = value; }
      }

      public int RotateSize
      {
          get { return Log.RotateSize; }
          set { Log.RotateSize = value; }
      }

      public int RotateCount
      {
          get { return Log.RotateCount; }
          set { Log.RotateCount = value; }
      }

      public override string ToString() { return Log.ToString(); }
    }
}
