/*
 * End-to-end tests of the service, run through ServiceRun under mono-service with the key paths
 * set in TestRegistry. Each test sets the registry first, because the service reads the paths when
 * it starts. Keys are pressed and released by writing register files. The tests then check the
 * pipe broadcasts, the register values the service writes, the lines that key programs add, and
 * the debug log.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Indices into TestRegistry.KeyConfigs and ServiceRun.Keys, both in the order F, P, M, N.
        /// </summary>
        const int F = 0, P = 1, M = 2, N = 3;

        // A program for a key's Path: each start adds a line to the file it returns in started.
        static string NewProgram(out string started)
        {
            // GetTempFileName creates the file, which is then overwritten with the script; the
            // started file stays absent until the first run.
            string path = Path.GetTempFileName();
            started = path + ".started";
            // The quotes keep a temp path with spaces as one argument to echo's redirection.
            File.WriteAllText(path, "#!/bin/sh\necho started >> '" + started + "'\n");
            // The script runs as a program, which needs the execute bit, and WaitForExit makes
            // sure chmod has finished before the path is stored.
            Process.Start("chmod", "+x " + path).WaitForExit();
            return path;
        }

        static int Lines(string path)
        {
            // A missing file counts as zero starts.
            return File.Exists(path) ? File.ReadAllLines(path).Length : 0;
        }

        [Fact]
        public void StartAndStop()
        {
            // M and N have no key yet: the service creates them.
            TestRegistry.SetPaths("Customer", "Disenable");
            using (var service = new ServiceRun())
            {
                // The constructor returns only after the service has written the keys, so by then
                // it has already created the missing ones.
                Assert.NotNull(TestRegistry.Open().OpenSubKey(TestRegistry.KeyConfigs[M]));
                Assert.NotNull(TestRegistry.Open().OpenSubKey(TestRegistry.KeyConfigs[N]));
                // Once the keys are polled, the start is over: a stop before then ends the process.
                service.Press(F, "#FKEY_DOWN$");
                // Disenable and no value: the key is not polled.
                foreach (int key in new[] { P, M, N })
                    service.Write(ServiceRun.Keys[key], "1");
                // P, M and N stay held while F is released, so any broadcast for them would show
                // in the string checked next.
                service.Release(F, "#FKEY_UP$");
                service.Press(F, "#FKEY_DOWN$", 2);
                // The exact string proves the order and that no event came from P, M or N.
                Assert.Equal("#FKEY_DOWN$#FKEY_UP$#FKEY_DOWN$", service.Received);
                service.Send("#ON$");
                service.Send("#START$");
                // Both are set to 1 first, so the stop can be seen writing them back to 0.
                service.Holds(ServiceRun.Torch, "1");
                service.Holds(ServiceRun.Scan, "1");

                service.Stop();
                service.Holds(ServiceRun.Torch, "0");
                service.Holds(ServiceRun.Scan, "0");
                foreach (string key in ServiceRun.Keys)
                    service.Holds(key, "0");
                // The pipe servers stop under the connected client's read, and the process ends.
                Assert.Equal(0, service.ExitCode());
                // Without the debug setting no log file is written.
                Assert.Equal("", service.Log);
            }
        }

        [Fact]
        public void KeysActAsTheirPathsSay()
        {
            string started;
            // F toggles the torch, P drives the scanner, M starts a program, and N only
            // broadcasts.
            TestRegistry.SetPaths("Torch", "Barcode", NewProgram(out started), "Customer");
            using (var service = new ServiceRun())
            {
                // Torch: toggled on each press.
                service.Press(F, "#FKEY_DOWN$");
                service.Holds(ServiceRun.Torch, "1");
                service.Release(F, "#FKEY_UP$");
                service.Press(F, "#FKEY_DOWN$", 2);
                // The second press toggles the torch back off.
                service.Holds(ServiceRun.Torch, "0");
                service.Release(F, "#FKEY_UP$", 2);
                // Barcode: the scanner on while the key is held.
                service.Press(P, "#PKEY_DOWN$");
                service.Holds(ServiceRun.Scan, "1");
                service.Release(P, "#PKEY_UP$");
                service.Holds(ServiceRun.Scan, "0");
                // A program's path: the program starts.
                service.Press(M, "#MKEY_DOWN$");
                ServiceRun.Until(() => Lines(started) == 1, "the program");
                service.Release(M, "#MKEY_UP$");
                // Customer: the broadcast alone.
                service.Press(N, "#NKEY_DOWN$");
                service.Release(N, "#NKEY_UP$");
                // At the end the torch is off after two toggles, the scanner is off after the
                // release, and the program has run once, so no other step started it.
                Assert.Equal("0", service.Register(ServiceRun.Torch));
                Assert.Equal("0", service.Register(ServiceRun.Scan));
                Assert.Equal(1, Lines(started));
            }
        }

        /// <summary>
        /// IO_Enable picks where the torch and scanner are written: the physical-address files when
        /// false and the port files when true.
        /// </summary>
        [Theory]
        [InlineData("false", ServiceRun.Torch, ServiceRun.Scan)]
        [InlineData("true", "port_A0", "port_A1")]
        public void PipeCommandsDriveTheTorchAndScanner(string ioEnable, string torch, string scan)
        {
            // With no paths, the OEM tree is deleted and no key is created.
            TestRegistry.SetPaths();
            using (var service = new ServiceRun("IO_Enable=" + ioEnable))
            {
                service.Send("#ON$");
                service.Holds(torch, "1");
                service.Send("#OFF$");
                service.Holds(torch, "0");
                service.Send("#START$");
                service.Holds(scan, "1");
                service.Send("#STOP$");
                service.Holds(scan, "0");
            }
        }

        [Fact]
        public void RawWritesReachPortsAndPhysicalAddresses()
        {
            TestRegistry.SetPaths();
            using (var service = new ServiceRun())
            {
                // The first value is the port or address and the second is the data. "#80,01$"
                // leaves "1" in port_80, and "#FED0C100,0000ABCD$" leaves "ABCD" in its file,
                // since the files hold the value without leading zeros.
                service.Send("#80,01$");
                service.Holds("port_80", "1");
                service.Send("#FED0C100,0000ABCD$");
                service.Holds("phys_FED0C100", "ABCD");
            }
        }

        [Fact]
        public void PipeStartsKeyProgramsAndLogsOneThatCannotStart()
        {
            string started;
            // F gets a working script and P a path that does not exist.
            TestRegistry.SetPaths(NewProgram(out started), "/nonexistent/program");
            using (var service = new ServiceRun("debug=true"))
            {
                service.Send("#FPROC$");
                ServiceRun.Until(() => Lines(started) == 1, "the program");
                service.Send("#PPROC$");
                ServiceRun.Until(() => service.Log.Contains("Win32Exception"), "the failure logged");
                // After the failed start the service still takes commands, so a second #FPROC$
                // runs the script again and the line count goes to 2.
                service.Send("#FPROC$");
                ServiceRun.Until(() => Lines(started) == 2, "the program again");
            }
        }

        [Fact]
        public void DebugLogsEachStepBesideTheService()
        {
            TestRegistry.SetPaths();
            using (var service = new ServiceRun("debug=true"))
            {
                service.Send("#ON$");
                ServiceRun.Until(() => service.Log.Contains("open_led."), "the log");
                Assert.Contains("WinIo.Initial:0", service.Log);
                // The log file name carries today's date in yyyyMMdd form.
                Assert.True(File.Exists(Path.Combine(service.Bin, "Message" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
            }
        }
    }
}
