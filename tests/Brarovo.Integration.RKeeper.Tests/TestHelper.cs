/*
 * Shared helpers for the integration tests. A static log4net memory appender collects every
 * rendered message so tests can search the log, and fresh temp folders with written table files
 * provide input. A settings XML builder, a polling wait that fails the test on timeout, and a
 * reflection call into the plug-in's non-public periodic method complete the set.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Brarovo.IntegrationPlugin;
using log4net.Appender;
using log4net.Config;
using Xunit;

// The plug-ins share a process-wide lock, the stand-in RMS server and log4net: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brarovo.Integration.RKeeper.Tests
{
    internal static class TestHelper
    {
        private static readonly MemoryAppender LogEvents = new MemoryAppender();

        static TestHelper()
        {
            // This runs on first use of any TestHelper member, so anything logged earlier is not
            // captured. Events are never cleared, so Logged also matches text from earlier tests.
            BasicConfigurator.Configure(LogEvents);
        }

        public static bool Logged(string text)
        {
            return LogEvents.GetEvents().Any(e => e.RenderedMessage.Contains(text));
        }

        public static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "rkeeper-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Settings(string section, string attributes)
        {
            // Attributes go in unescaped, e.g. Settings("a", "b=\"1\"") gives a single a element
            // with b="1" inside settings.
            return "<settings serverAddress=\"http://localhost:8080/\"><" + section + " " + attributes + " /></settings>";
        }

        public static void WriteTable(string folder, string file, params string[] lines)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, file), lines);
        }

        public static void WaitUntil(Func<bool> condition, string what, int seconds = 30)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(200);
            }
            // The condition is checked once more after the deadline, so it still passes if it
            // became true during the last sleep.
            Assert.True(condition(), "Not in time: " + what);
        }

        // What the host's timer does every minute.
        public static void RunPeriodicalProcess(BaseIntegrationPlugin plugin)
        {
            typeof(BaseIntegrationPlugin).GetMethod("RunPeriodicalProcess", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(plugin, null);
        }
    }
}
