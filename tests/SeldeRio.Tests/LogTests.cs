/*
 * Checks Log, whose lines reach the file through a separate writer thread. Each assertion
 * therefore waits on the file's content instead of reading it right after a call. Log's settings
 * are static: each test points Log.Name at a new folder and restores any Level or rotation value
 * it changes.
 */
using System.IO;
using System.Threading;
using GALVOTO.WELVAVIO.Utilities;
using Xunit;

namespace SeldeRio.Tests
{
    public class LogTests
    {
        static string NewLog()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Log.Enabled = true;
            Log.Name = Path.Combine(dir, "t.log");
            return Log.Name;
        }

        // The log is written by its own thread: waits, bounded, until the file holds the text.
        static string WaitFor(string file, string text)
        {
            string all = "";
            // At most 100 tries 100 ms apart, about 10 s. An IOException while the writer holds
            // the file only means try again.
            for (int i = 0; i < 100 && !all.Contains(text); i++)
            {
                Thread.Sleep(100);
                try { all = File.ReadAllText(file); } catch (IOException) { }
            }
            Assert.Contains(text, all);
            return all;
        }

        [Fact]
        public void LineAboveLevelIsNotWritten()
        {
            string file = NewLog();
            // Lines with a level above Level are dropped, and 3 is above 2.
            Log.Level = 2;
            try
            {
                Log.Line(3, "hidden");
                Log.Line(2, "shown");
                Assert.DoesNotContain("hidden", WaitFor(file, "shown"));
            }
            finally
            {
                Log.Level = 4;
            }
        }

        [Fact]
        public void LineLoggedAfterAFlushIsKeptWhileTheWriterWaits()
        {
            string file = NewLog();
            for (int i = 0; i < 1000; i++)
                Log.Line(1, "before {0}", i);
            Log.Flush();
            // A folder can't be opened as the log: the writer pauses 5 s, past the flush's 1 s.
            Log.Name = Directory.CreateDirectory(file + ".d.log").FullName;
            // Logged while Name points at a folder, so this line has to stay queued until Name is
            // set back.
            Log.Line(1, "after");
            Thread.Sleep(1500);
            // With the file name back, the paused writer can write the queued line on its next
            // try.
            Log.Name = file;
            WaitFor(file, "after");
        }

        [Fact]
        public void PastRotateSizeTheFileMovesToTheNameEndingIn0()
        {
            string file = NewLog();
            // The first line already passes a rotate size of 1. The moved file takes the name with
            // its last character replaced by 0, here t.lo0.
            Log.RotateSize = 1;
            Log.RotateCount = 2;
            try
            {
                for (int i = 0; i < 20; i++)
                    Log.Line(1, "line {0} {1}", i, new string('x', 60));
                Log.Line(1, "last");
                // The moved file ends with the continuation note, and later lines go to the new
                // file.
                WaitFor(file.Remove(file.Length - 1) + "0", "...see continuation");
                WaitFor(file, "last");
            }
            finally
            {
                Log.RotateSize = 10240;
                Log.RotateCount = 10;
            }
        }
    }
}
