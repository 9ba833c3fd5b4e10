/*
 * Runs the service end to end under mono-service, and calls its timer handler directly through
 * reflection. Start builds a temp folder holding the assembly, a config and a seeded log, then
 * launches the daemon. WaitFor polls files the daemon writes, and Stop sends SIGTERM to the PID in
 * the lock file, returns the final log and deletes the folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace PohodaConnectorService
{
    public class PohodaConnectorServiceTests
    {
        /// <summary>
        /// Path.Combine does not expand %AppData%, so the log path is this literal text inside the
        /// temp folder.
        /// </summary>
        const string LogName = @"%AppData%\PohodaConnector\PohodaConnectorService.exe.log";

        static string Start(string filename, string oldLog)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string exe = Path.Combine(dir, "PohodaConnectorService.exe");
            Directory.CreateDirectory(dir);
            File.Copy(typeof(PohodaConnectorService).Assembly.Location, exe);
            File.WriteAllText(exe + ".config", "<configuration><appSettings><add key=\"Interval\" value=\"1\" /><add key=\"Filename\" value=\"" + filename
                + "\" /><add key=\"FromHour\" value=\"0\" /><add key=\"ToHour\" value=\"0\" /></appSettings></configuration>");
            // Seeding the log before start lets the size test check what happens to an existing
            // file.
            File.WriteAllText(Path.Combine(dir, LogName), oldLog);
            // This waits only for mono-service to launch the daemon; the -l lock file holds the
            // PID that Stop kills.
            Process.Start("mono-service", "-d:" + dir + " -l:" + dir + "/lock -m:PohodaConnectorService.exe " + exe).WaitForExit();
            return dir;
        }

        static string WaitFor(string dir, string file, string text)
        {
            string path = Path.Combine(dir, file);
            // Polls every 100 ms for up to 900 tries (about 90 seconds); on timeout the read below
            // returns whatever exists, or throws if the file is absent.
            for (int i = 0; i < 900 && !(File.Exists(path) && File.ReadAllText(path).Contains(text)); i++)
            {
                Thread.Sleep(100);
            }
            return File.ReadAllText(path);
        }

        static string Stop(string dir)
        {
            string lockFile = Path.Combine(dir, "lock");
            Process.Start("kill", "-TERM " + File.ReadAllText(lockFile)).WaitForExit();
            // The lock file's removal is taken as the daemon's exit, so its last log line is
            // written before the read.
            for (int i = 0; i < 100 && File.Exists(lockFile); i++)
            {
                Thread.Sleep(100);
            }
            string log = File.ReadAllText(Path.Combine(dir, LogName));
            Directory.Delete(dir, true);
            return log;
        }

        static Exception Tick(int fromHour, int toHour)
        {
            var service = new PohodaConnectorService();
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // This name cannot be launched, so a run attempt throws while a skipped run returns
            // null.
            typeof(PohodaConnectorService).GetField("filename", flags).SetValue(service, "missing-connector");
            typeof(PohodaConnectorService).GetField("from_hour", flags).SetValue(service, fromHour);
            typeof(PohodaConnectorService).GetField("to_hour", flags).SetValue(service, toHour);
            var timer = (System.Timers.Timer)typeof(PohodaConnectorService).GetField("timer1", flags).GetValue(service);
            // An hour-long interval keeps the timer from firing during the test.
            timer.Interval = 3600000;
            timer.Start();
            MethodInfo onTimedEvent = typeof(PohodaConnectorService).GetMethod("OnTimedEvent", flags);
            // Invoke wraps a thrown exception in TargetInvocationException; InnerException unwraps
            // it.
            Exception error = Record.Exception(() => onTimedEvent.Invoke(service, new object[] { null, null }))?.InnerException;
            Assert.True(timer.Enabled);
            timer.Dispose();
            return error;
        }

        [Fact]
        public void StartsRunsConnectorEveryIntervalAndStops()
        {
            string stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../../stubs/PohodaConnector.sh"));
            string dir = Start(stub, "");
            Assert.Contains(" /auto", WaitFor(dir, "PohodaConnector.stub.log", "/auto"));
            string log = WaitFor(dir, LogName, "Spúšťam aktualizáciu");
            Assert.Contains(" Spúšťam sa\r\n", log);
            Assert.Contains(" Interval: 1 Filename: " + stub + " From Hour:0 To Hour: 0\r\n", log);
            Assert.EndsWith(" Vypínam sa\r\n", Stop(dir));
        }

        [Fact]
        public void StopsAtOnceWithoutConnector()
        {
            string dir = Start("", "");
            // With no filename, the shutdown line must directly follow the config line and end the
            // log.
            Assert.Matches(@"Filename:  From Hour:0 To Hour: 0\r\n[\d. :]+ Vypínam sa\r\n$", WaitFor(dir, LogName, "Vypínam sa"));
            Stop(dir);
        }

        [Fact]
        public void TickRunsConnectorOnlyWithinHourWindow()
        {
            // With hour h, windows h+1..24 and 0..h skip the run, and h..h+1 runs it, so the end
            // hour is exclusive.
            int hour = DateTime.Now.Hour;
            Assert.Null(Tick(hour + 1, 24));
            if (hour > 0)
            {
                Assert.Null(Tick(0, hour));
            }
            Assert.IsType<Win32Exception>(Tick(hour, hour + 1));
        }

        [Theory]
        [InlineData(21, 10)]
        [InlineData(15, 15)]
        public void LogOver20MBIsCutToItsLast10MB(int oldMB, int keptMB)
        {
            // 21 << 20 is 22,020,096 'b' characters, over 20 MB, so 10 MB is expected to remain;
            // 15 MB stays whole.
            string dir = Start("", new string('b', oldMB << 20));
            WaitFor(dir, LogName, "Vypínam sa");
            string log = Stop(dir);
            // Counts the leading 'b's to measure what survived of the seeded log.
            Assert.Equal(keptMB << 20, log.Length - log.TrimStart('b').Length);
        }
    }
}
