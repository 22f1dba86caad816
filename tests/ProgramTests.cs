/*
 * Tests the built cleaner end to end on Linux by running it in a terminal made by script, with
 * USERPROFILE set to a fresh temporary folder so each test decides whether a cache exists. Output
 * is collected on a background thread into a locked buffer, and WaitFor polls that buffer. Each
 * test builds its cache, starts the process, waits for a prompt and then presses single keys.
 * Dispose kills the process tree and clears the immutable flag so the folder can be deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TimesReaderCacheCleaner.Tests
{
    /// <summary>
    /// Runs the built program in a terminal made by script, with USERPROFILE in a fresh folder.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string Question = "Do you want to clear all data from your Times Reader Cache? (y/n)";
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly StringBuilder output = new StringBuilder();
        private Process process;

        // On Linux the backslashes are part of one folder name.
        private string Cache => Path.Combine(root, "home\\Local Settings\\Application Data\\NewsClient\\");
        private string CacheFile => Path.Combine(Cache, "sub", "index.dat");

        private void MakeCache()
        {
            Directory.CreateDirectory(Path.Combine(Cache, "sub"));
            File.WriteAllText(Path.Combine(Cache, "page.dat"), "data");
            File.WriteAllText(CacheFile, "data");
        }

        private void Start()
        {
            string program = Path.Combine(AppContext.BaseDirectory, "TimesReaderCacheCleaner.dll");
            // script gives the program a terminal instead of a redirected pipe, and its own
            // transcript goes to /dev/null.
            var info = new ProcessStartInfo("script", new[] { "-qec", $"dotnet '{program}'", "/dev/null" })
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            info.Environment["USERPROFILE"] = Path.Combine(root, "home");
            process = Process.Start(info);
            // Lines arrive on another thread, so appends and reads share one lock. The handler is
            // attached before BeginOutputReadLine so no line is missed.
            process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
        }

        private int Count(string text)
        {
            // Split yields one more piece than there are matches. For example, "aQbQ" split on "Q"
            // gives three pieces, so the count is 2, and an empty buffer gives 0.
            lock (output) return output.ToString().Split(text).Length - 1;
        }

        private void WaitFor(string text, int times = 1)
        {
            // Polls up to 200 times at 50 ms, about 10 seconds, then asserts the exact count, so
            // an extra occurrence also fails the test.
            for (int i = 0; i < 200 && Count(text) < times; i++)
            {
                Thread.Sleep(50);
            }
            Assert.Equal(times, Count(text));
        }

        private void Press(string key)
        {
            // No newline is sent, and flushing pushes the single key through at once.
            process.StandardInput.Write(key);
            process.StandardInput.Flush();
        }

        private void AssertExitsOnlyAfterOneKey()
        {
            // The program must still be waiting after 500 ms, then end within 10 seconds of one
            // key.
            Assert.False(process.WaitForExit(500));
            Press("k");
            Assert.True(process.WaitForExit(10000));
        }

        [Fact]
        public void YesDeletesTheCacheWithItsFilesAndSubfolders()
        {
            MakeCache();
            Start();
            WaitFor(Question);
            Press("y");
            WaitFor("Your cache has been cleaned");
            Assert.False(Directory.Exists(Cache));
            AssertExitsOnlyAfterOneKey();
        }

        [Theory]
        [InlineData("n")]
        [InlineData("\u001b")]
        public void InvalidKeyAsksAgainAndDeclineLeavesTheCache(string decline)
        {
            MakeCache();
            Start();
            WaitFor(Question);
            Press("x");
            WaitFor("Invalid Key");
            // The invalid key must make the question appear a second time before the test
            // declines.
            WaitFor(Question, 2);
            Press(decline);
            Assert.True(process.WaitForExit(10000));
            Assert.True(File.Exists(CacheFile));
        }

        [Fact]
        public void MissingCacheIsReportedWithoutAQuestion()
        {
            Start();
            WaitFor("Your cache has already been cleaned.");
            AssertExitsOnlyAfterOneKey();
            Assert.Equal(0, Count(Question));
        }

        [Fact]
        public void FailedDeleteReportsAProblemAndKeepsTheCache()
        {
            MakeCache();
            // The immutable flag makes deleting this file fail, so the cache folder must survive.
            Process.Start("chattr", new[] { "+i", CacheFile }).WaitForExit();
            Start();
            WaitFor(Question);
            Press("y");
            WaitFor("A problem occured while trying to clean your Times Reader Cache.");
            Assert.True(Directory.Exists(Cache));
            AssertExitsOnlyAfterOneKey();
        }

        public void Dispose()
        {
            if (process != null && !process.HasExited)
            {
                // Passing true kills the whole tree, including the dotnet child started by script.
                process.Kill(true);
            }
            // Recursively clears the flag set in the failed-delete test, without which
            // Directory.Delete would fail on that file.
            Process.Start("chattr", new[] { "-R", "-i", root }).WaitForExit();
            Directory.Delete(root, true);
        }
    }
}
