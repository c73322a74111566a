using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using Microsoft.Win32;
using WinExt.Pipe;
using Xunit;

// The registry is shared by the whole run, so its tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // Mono's file registry, in a folder of this test run's own; the services it starts inherit it.
    static class TestRegistry
    {
        public static readonly string[] KeyConfigs =
        {
            @"SOFTWARE\OEM\FkeyConfig", @"SOFTWARE\OEM\PkeyConfig", @"SOFTWARE\OEM\MkeyConfig", @"SOFTWARE\OEM\NkeyConfig"
        };

        static TestRegistry()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry_" + Guid.NewGuid().ToString("N")));
        }

        public static RegistryKey Open()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);
        }

        // Sets the Path values of the F, P, M and N keys; null leaves a key without a value.
        public static void SetPaths(params string[] paths)
        {
            using (RegistryKey rh = Open())
            {
                rh.DeleteSubKeyTree(@"SOFTWARE\OEM", false);
                for (int i = 0; i < paths.Length; i++)
                {
                    using (RegistryKey key = rh.CreateSubKey(KeyConfigs[i]))
                    {
                        if (paths[i] != null)
                            key.SetValue("Path", paths[i]);
                    }
                }
            }
        }

        public static string GetPath(int index)
        {
            using (RegistryKey rh = Open())
            using (RegistryKey key = rh.OpenSubKey(KeyConfigs[index]))
            {
                return key == null ? null : (string)key.GetValue("Path");
            }
        }
    }

    // A copy of the built AppService.exe, run under mono-service as the README starts it, with its
    // own settings, its own WinIo register folder, and a PipeClient connected to it.
    sealed class ServiceRun : IDisposable
    {
        public const string Torch = "phys_FED0C000", Scan = "phys_FED0C004";
        public static readonly string[] Keys = { "phys_FED0C008", "phys_FED0C00C", "phys_FED0C010", "phys_FED0C014" };

        public readonly string Folder = Path.Combine(Path.GetTempPath(), "service_" + Guid.NewGuid().ToString("N"));
        public readonly string Bin, Registers;
        readonly Process _process;
        readonly PipeClient _client;
        readonly StringBuilder _received = new StringBuilder();

        // settings: "key=value" appSettings that replace those of App.config.
        public ServiceRun(params string[] settings)
        {
            string tests = Path.GetDirectoryName(new Uri(typeof(ServiceRun).Assembly.CodeBase).LocalPath);
            string built = Path.GetFullPath(Path.Combine(tests, "..", "..", "..", "..", "AppService", "bin",
                Path.GetFileName(Path.GetDirectoryName(tests)), "net48"));
            Bin = Path.Combine(Folder, "bin");
            Registers = Path.Combine(Folder, "winio");
            Directory.CreateDirectory(Bin);
            foreach (string file in Directory.GetFiles(built))
                File.Copy(file, Path.Combine(Bin, Path.GetFileName(file)));

            string pipeName = "AppService_" + Guid.NewGuid().ToString("N");
            var config = new XmlDocument();
            config.Load(Path.Combine(Bin, "AppService.exe.config"));
            foreach (string setting in settings.Concat(new[] { "PipeName=" + pipeName }))
            {
                string[] pair = setting.Split('=');
                ((XmlElement)config.SelectSingleNode("//appSettings/add[@key='" + pair[0] + "']")).SetAttribute("value", pair[1]);
            }
            config.Save(Path.Combine(Bin, "AppService.exe.config"));

            var start = new ProcessStartInfo("mono-service", "--debug -l:" + Path.Combine(Folder, "lock") + " -d:" + Bin + " AppService.exe");
            start.UseShellExecute = false;
            start.EnvironmentVariables["WINIO_DIR"] = Registers;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(start);

            // WinIo is up once the keys are written UP.
            Until(() => Keys.All(key => Register(key) == "0"), "the keys written UP");
            var connected = new ManualResetEventSlim();
            _client = new PipeClient(pipeName);
            _client.OnConnected += (s, n) => connected.Set();
            _client.OnReceived += (s, data) => { lock (_received) _received.Append(Encoding.ASCII.GetString(data)); };
            _client.Connect();
            Assert.True(connected.Wait(TimeSpan.FromSeconds(10)), "no pipe connection");
        }

        public static void Until(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15), "waited in vain for " + what);
                Thread.Sleep(20);
            }
        }

        public string Received
        {
            get { lock (_received) return _received.ToString(); }
        }

        // How often the pipe has brought the message in all.
        int Count(string message)
        {
            return Received.Split(new[] { message }, StringSplitOptions.None).Length - 1;
        }

        // Waits until the pipe has brought the message count times in all.
        public void Receives(string message, int count = 1)
        {
            Until(() => Count(message) >= count, message);
        }

        // The register's value as the WinIo stand-in holds it, "" where it was never written.
        public string Register(string name)
        {
            string path = Path.Combine(Registers, name);
            return File.Exists(path) ? File.ReadAllText(path).Trim() : "";
        }

        public void Write(string name, string value)
        {
            File.WriteAllText(Path.Combine(Registers, name), value);
        }

        // Waits until the register holds the value.
        public void Holds(string name, string value)
        {
            Until(() => Register(name) == value, name + " holding " + value);
        }

        public void Send(string message)
        {
            _client.WriteAsync(Encoding.ASCII.GetBytes(message));
            Receives("ACK:" + message);
        }

        // Holds the key DOWN until the service has broadcast it count times in all: its start
        // writes the keys UP again until the polling begins.
        public void Press(int key, string down, int count = 1)
        {
            Until(() =>
            {
                if (Register(Keys[key]) != "1")
                    Write(Keys[key], "1");
                return Count(down) >= count;
            }, down);
        }

        // Lets the key UP and waits until the service has broadcast that count times in all.
        public void Release(int key, string up, int count = 1)
        {
            Write(Keys[key], "0");
            Receives(up, count);
        }

        // The debug log beside AppService.exe, "" where there is none.
        public string Log
        {
            get
            {
                string[] logs = Directory.GetFiles(Bin, "Message*.log");
                return logs.Length == 0 ? "" : File.ReadAllText(logs.Single());
            }
        }

        // Ends the service as its user does, with SIGTERM, which runs OnStop.
        public void Stop()
        {
            Process.Start("kill", "-TERM " + _process.Id).WaitForExit();
        }

        // Waits until the process has ended, and returns its exit code.
        public int ExitCode()
        {
            Assert.True(_process.WaitForExit(10000), "the service did not end");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            _client.Close();
            if (!_process.HasExited)
                Stop();
            // A service that does not end after its stop is killed, so that no run leaves it behind.
            if (!_process.WaitForExit(5000))
                _process.Kill();
            Directory.Delete(Folder, true);
        }
    }
}
