using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The device tests share MC4DeviceCore.DefaultCore, and several tests read standard error.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MC4.Tests
{
    static class StdErr
    {
        /// <summary>
        /// Console.Error is swapped for a StringWriter only while the action runs. The text
        /// returned is everything any code wrote to standard error in that time.
        /// </summary>
        public static async Task<string> Capture(Func<Task> AAction)
        {
            TextWriter old = Console.Error;
            var writer = new StringWriter();
            Console.SetError(writer);
            try
            {
                await AAction();
            }
            finally
            {
                Console.SetError(old);
            }
            return writer.ToString();
        }
    }

    /// <summary>
    /// A socat pair of pseudo-terminals: the host opens HostPort, the test or the stand-in the
    /// other end.
    /// </summary>
    class SocatLink : IDisposable
    {
        public readonly string HostPort, FarPort;
        private readonly Process _socat;

        public SocatLink()
        {
            string link = Path.Combine(Path.GetTempPath(), "mc4link-" + Guid.NewGuid().ToString("N"));
            HostPort = link + "-host";
            FarPort = link + "-far";
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={HostPort} pty,raw,echo=0,link={FarPort}");
            // socat creates the symlinks after it starts, so the constructor blocks until both
            // exist, or throws after the default 10 seconds.
            WaitUntil(() => File.Exists(HostPort) && File.Exists(FarPort), "socat link");
        }

        /// <summary>
        /// Checks the condition first, then again every 10 ms. A condition already true returns at
        /// once; one still false after more than ATimeoutMs throws TimeoutException naming AWhat.
        /// </summary>
        public static void WaitUntil(Func<bool> ACondition, string AWhat, int ATimeoutMs = 10000)
        {
            var timer = Stopwatch.StartNew();
            while (!ACondition())
            {
                if (timer.ElapsedMilliseconds > ATimeoutMs) throw new TimeoutException("Waiting for " + AWhat);
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            if (!_socat.HasExited) _socat.Kill();
        }
    }

    /// <summary>
    /// Runs the device stand-in (slave address 5, product 0xA1, table 3, firmware 1.234, serial
    /// 777) on its own socat link, and keeps what it prints.
    /// </summary>
    public class StandInFixture : IDisposable
    {
        public const ushort Address = 5;
        /// <summary>
        /// Holds 200 bytes of i*3+1 truncated to a byte, so values wrap: index 85 gives 256, which
        /// is stored as 0. The bytes are written to the file passed as --data, so tests can compare
        /// what they read back.
        /// </summary>
        public static readonly byte[] HeldData = Enumerable.Range(0, 200).Select(i => (byte)(i * 3 + 1)).ToArray();

        public readonly string HostPort;
        private readonly Process _process;
        /// <summary>
        /// Filled from OutputDataReceived on another thread, so every read and write takes the
        /// lock.
        /// </summary>
        private readonly List<string> _output = new List<string>();

        public StandInFixture()
        {
            string datafile = Path.GetTempFileName();
            File.WriteAllBytes(datafile, HeldData);
            string link = Path.Combine(Path.GetTempPath(), "mc4standin-" + Guid.NewGuid().ToString("N"));
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "DeviceStandIn.dll"), "--link", link, "--address", Address.ToString(),
                                           "--product", "0xA1", "--table", "3", "--firmware", "1234", "--serial1", "777", "--data", datafile })
                start.ArgumentList.Add(arg);
            _process = Process.Start(start);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_output) _output.Add(e.Data); };
            _process.BeginOutputReadLine();
            HostPort = link + "-host";
            WaitForLine("Host port: " + HostPort);
        }

        public int LineCount
        {
            get { lock (_output) return _output.Count; }
        }

        public List<string> LinesSince(int AIndex)
        {
            lock (_output) return _output.Skip(AIndex).ToList();
        }

        public void WaitForLine(string AText, int AFromIndex = 0)
        {
            // Matches whole lines, not substrings. A caller can pass a LineCount taken earlier to
            // accept only lines printed after it.
            SocatLink.WaitUntil(() => LinesSince(AFromIndex).Contains(AText), "stand-in line: " + AText);
        }

        public void Dispose()
        {
            _process.Kill(true);
        }
    }
}
