using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using KUploadConsole.Model;
using Xunit;

namespace KUploadConsole.Tests
{
    /// <summary>
    /// Runs the built program and the device stand-in as processes, as a user would.
    /// </summary>
    public class UploadTests : IDisposable
    {
        private readonly string _dir = Directory.CreateTempSubdirectory("kupload").FullName;
        /// <summary>
        /// Filled in start order, so index 0 is the device in tests that start it first.
        /// </summary>
        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// Written from the process output thread and read from the test thread, so every access
        /// takes the lock, and DeviceLog hands out a copy.
        /// </summary>
        private readonly List<string> _deviceLog = new List<string>();

        private string DeviceFolder => Path.Combine(_dir, "device");

        private string[] DeviceLog
        {
            get { lock (_deviceLog) return _deviceLog.ToArray(); }
        }

        public void Dispose()
        {
            foreach (Process process in _processes.Where(p => !p.HasExited))
                process.Kill();
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Binding port 0 lets the OS pick a free port, which is released again so the device
        /// process can bind it; the same number also serves UDP endpoints.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private Process Start(string file, IEnumerable<string> args)
        {
            var info = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            Process process = Process.Start(info);
            _processes.Add(process);
            return process;
        }

        /// <summary>
        /// The project's build output sits where this test's does, under its own folder.
        /// </summary>
        private static string Built(string projectFolder, string dll)
        {
            // For example, <repo>/tests/KUploadConsole.Tests/bin/Debug/<tfm>/ becomes
            // <repo>/src/bin/Debug/<tfm>/, so the projects must share build configuration and
            // target framework.
            return Path.Combine(AppContext.BaseDirectory.Replace(Path.Combine("tests", "KUploadConsole.Tests"), projectFolder), dll);
        }

        private Process StartProgram(params string[] args)
        {
            return Start("dotnet", args.Prepend(Built("src", "KUploadConsole.dll")));
        }

        private string Run(params string[] args)
        {
            // ReadToEnd returns only when the program closes its output, so the whole printed
            // result, newline included, is compared.
            return StartProgram(args).StandardOutput.ReadToEnd();
        }

        private void StartDevice(string model, string endpoint)
        {
            Process device = Start("dotnet", new[] { Built(Path.Combine("stubs", "Device"), "Device.dll"), model, DeviceFolder, endpoint });
            device.OutputDataReceived += (o, e) =>
            {
                lock (_deviceLog)
                    _deviceLog.Add(e.Data);
            };
            device.BeginOutputReadLine();
            // The device prints "ready" only after opening every endpoint, so waiting here keeps
            // the program from connecting too early.
            WaitForDeviceLog("ready");
        }

        private void WaitForDeviceLog(string start)
        {
            // Polls every 50 ms for at most 200 rounds, about 10 seconds, and returns without
            // failing on timeout; any earlier line with the prefix also counts, and null marks end
            // of output.
            for (int i = 0; i < 200 && !DeviceLog.Any(l => l != null && l.StartsWith(start)); i++)
                Thread.Sleep(50);
        }

        private string MakeFile(string name, int size)
        {
            var data = new byte[size];
            // Seeding with the size makes contents repeatable per size.
            new Random(size).NextBytes(data);
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private void AssertUploaded(string path)
        {
            Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(Path.Combine(DeviceFolder, Path.GetFileName(path))));
        }

        [Theory]
        [InlineData("TCP", "tcp")]
        [InlineData("udp", "udp")]
        public void Uploads_a_file_over_the_network(string type, string endpoint)
        {
            int port = FreePort();
            StartDevice("GX-1", $"{endpoint}:{port}");
            // 100,000 bytes make 196 #DATA commands (195 full 512-byte chunks plus 160 bytes),
            // against one for the 10-byte file; types "TCP" and "udp" show either case is
            // accepted.
            string small = MakeFile("small.txt", 10), large = MakeFile("large.bin", 100_000);

            Assert.Equal("1\n", Run(type, "127.0.0.1", port.ToString(), small));
            AssertUploaded(small);
            Assert.Equal("1\n", Run(type, "127.0.0.1", port.ToString(), large));
            AssertUploaded(large);
        }

        [Fact]
        public void Uploads_a_file_over_serial_and_usb_through_a_pty_pair()
        {
            string dev = Path.Combine(_dir, "dev"), pc = Path.Combine(_dir, "pc");
            // socat links two raw pseudo-terminals reached through symlinks: the device uses one
            // end, the program the other, and USB opens the same end as a serial port.
            Start("socat", new[] { $"pty,raw,echo=0,link={dev}", $"pty,raw,echo=0,link={pc}" });
            for (int i = 0; i < 100 && !File.Exists(pc); i++)
                Thread.Sleep(50);
            StartDevice("GX-1", "serial:" + dev);
            string serial = MakeFile("serial.bin", 20_000), usb = MakeFile("usb.bin", 30_000);

            Assert.Equal("1\n", Run("SERIAL", pc, "115200", serial));
            AssertUploaded(serial);
            Assert.Equal("1\n", Run("USB", pc, "115200", usb));
            AssertUploaded(usb);
            string missing = Path.Combine(_dir, "none");
            // A missing port or a non-numeric baud rate prints the port path, the second argument.
            Assert.Equal(missing + "\n", Run("SERIAL", missing, "115200", serial));
            Assert.Equal(pc + "\n", Run("USB", pc, "fast", usb));
        }

        [Fact]
        public void Failures_print_the_second_argument_and_upload_nothing()
        {
            // Both devices save into the same DeviceFolder, so the final check covers every failed
            // run.
            int port = FreePort(), emptyModelPort = FreePort();
            StartDevice("GX-1", $"tcp:{port}");
            StartDevice("", $"tcp:{emptyModelPort}");
            string file = MakeFile("file.bin", 100);

            Assert.Equal("127.0.0.1\n", Run("FOO", "127.0.0.1", port.ToString(), file));
            Assert.Equal("127.0.0.1\n", Run("TCP", "127.0.0.1", "port", file));
            Assert.Equal("127.0.0.1\n", Run("TCP", "127.0.0.1", FreePort().ToString(), file));
            Assert.Equal("127.0.0.1\n", Run("TCP", "127.0.0.1", port.ToString(), Path.Combine(_dir, "missing.bin")));
            Assert.Equal("127.0.0.1\n", Run("TCP", "127.0.0.1", emptyModelPort.ToString(), file));
            Assert.Equal("-1\n", Run("TCP"));
            Assert.Equal("", Run());
            Assert.Empty(Directory.GetFiles(DeviceFolder));
        }

        [Fact]
        public void Stopping_the_device_during_an_upload_prints_the_address()
        {
            int port = FreePort();
            StartDevice("GX-1", $"tcp:{port}");
            Process program = StartProgram("TCP", "127.0.0.1", port.ToString(), MakeFile("huge.bin", 4_000_000));
            // 4,000,000 bytes make 7,813 chunks, so the device is still receiving when the first
            // logged #DATA triggers the kill of _processes[0], the device.
            WaitForDeviceLog("#DATA");
            _processes[0].Kill();

            Assert.Equal("127.0.0.1\n", program.StandardOutput.ReadToEnd());
            // The device writes a file only on #END, so an interrupted upload leaves the folder
            // empty.
            Assert.Empty(Directory.GetFiles(DeviceFolder));
        }

        [Theory]
        [InlineData("GX-1", new string[0])]
        [InlineData("hs-100", new[] { "#" })]
        [InlineData("UG-200", new[] { "#UPGRADE?" })]
        [InlineData("HU-300", new[] { "#UPGRADE?", "#" })]
        public void Listed_models_get_upgrade_and_handshake_after_the_upload(string model, string[] expected)
        {
            int port = FreePort();
            StartDevice(model, $"tcp:{port}");

            Assert.Equal("1\n", Run("TCP", "127.0.0.1", port.ToString(), MakeFile("file.bin", 100)));
            WaitForDeviceLog("tcp link closed");
            // Keeps commands logged after #END until the link closes: #UPGRADE? precedes the
            // handshake, and an unlisted model gets none.
            Assert.Equal(expected, DeviceLog.SkipWhile(l => !l.StartsWith("#END")).Skip(1).TakeWhile(l => l != "tcp link closed"));
        }

        [Fact]
        public void MainModel_runs_the_steps_then_resets_and_disconnects()
        {
            int port = FreePort();
            StartDevice("GX-1", $"tcp:{port}");
            string file = MakeFile("file.bin", 1000), uploading = null;
            var model = new MainModel();
            model.UploadingFileNameChanged += (o, e) => uploading = e.Text;

            Assert.True(model.SetParams(new[] { "TCP", "127.0.0.1", port.ToString(), file }));
            Assert.True(model.Connect());
            Assert.True(model.GetDeviceModelName());
            Assert.True(model.Upload());
            Assert.Equal("file.bin", uploading);
            AssertUploaded(file);
            model.Reset();
            model.Disconnect();
            WaitForDeviceLog("tcp link closed");
            // Reset must send #RESET and Disconnect must close the link, making these the last two
            // log lines.
            Assert.Equal(new[] { "#RESET", "tcp link closed" }, DeviceLog.TakeLast(2));
        }
    }
}
