/*
 * Checks how ConfigXml reads and writes settings files in fresh temporary folders, and how
 * Config.Verify corrects out-of-range values. ConfigXml keeps static state in CreateFileIfNotExist
 * and LastError, which is shared by every test in the process. Each test that can set LastError
 * therefore clears it in a finally block, so no stale message reaches a later test. A read reports
 * problems through a null result and LastError, while a write that cannot save throws.
 */
using System.IO;
using GALVOTO.WELVAVIO.Utilities;
using Xunit;

namespace SeldeRio.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Each call makes a new, randomly named folder, so no two tests share a file; the file
        /// itself is not created here.
        /// </summary>
        static string NewFile()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "SeldeRio.xml");
        }

        [Fact]
        public void MissingFileIsCreatedWithDefaults()
        {
            string file = NewFile();
            ConfigXml.CreateFileIfNotExist = true;
            try
            {
                Config cfg = (Config)ConfigXml.Read(typeof(Config), file);
                Assert.Equal(5199, cfg.PmsPort);
                Assert.Equal(400, cfg.DaysToKeepTrans);
                Assert.True(File.Exists(file));
                // LastError is set even on this successful read, and it names the file that was
                // created.
                Assert.Equal("The new " + file + " created", ConfigXml.LastError);
            }
            finally
            {
                ConfigXml.LastError = null;
            }
        }

        [Fact]
        public void MalformedFileGivesNullAndItsError()
        {
            string file = NewFile();
            // PmsPort holds text that cannot be read as a number, so the read fails.
            File.WriteAllText(file, "<Config><PmsPort>port</PmsPort></Config>");
            try
            {
                Assert.Null(ConfigXml.Read(typeof(Config), file));
                Assert.False(string.IsNullOrEmpty(ConfigXml.LastError));
            }
            finally
            {
                ConfigXml.LastError = null;
            }
        }

        [Fact]
        public void WriteThatCannotSaveThrows()
        {
            // The folder named missing is never created, so the write has no folder to save into.
            string file = Path.Combine(Path.GetDirectoryName(NewFile()), "missing", "SeldeRio.xml");
            try
            {
                Assert.Throws<DirectoryNotFoundException>(() => ConfigXml.Write(new Config(), file));
            }
            finally
            {
                ConfigXml.LastError = null;
            }
        }

        /// <summary>
        /// Row one: port 80 becomes 5199, timeout -1 becomes 0 and days 0 become 1. Row two: port
        /// 70000 becomes 5199 and timeout 400 is cut to 300. Row three is kept as it is.
        /// </summary>
        [Theory]
        [InlineData(80, -1, 0, 5199, 0, 1)]
        [InlineData(70000, 400, 5, 5199, 300, 5)]
        [InlineData(6000, 10, 30, 6000, 10, 30)]
        public void VerifyClampsPortTimeoutAndDays(int port, int timeout, int days, int vport, int vtimeout, int vdays)
        {
            Config cfg = new Config { PmsPort = port, ShowErrorsTimeout = timeout, DaysToKeepTrans = days };
            cfg.Verify();
            Assert.Equal(vport, cfg.PmsPort);
            Assert.Equal(vtimeout, cfg.ShowErrorsTimeout);
            Assert.Equal(vdays, cfg.DaysToKeepTrans);
        }
    }
}
