/*
 * Runs the built sample programs as child processes and checks what they print. A Run queues each
 * output line from the process's reader thread, and WaitFor moves lines into Output until an
 * expected text appears, so Output holds only the lines consumed so far. The serial tests join two
 * pseudo-terminals with socat in a temporary folder, start the stub device on one end with preset
 * coils or registers, and then start the program on the other. The TCP test starts and kills the
 * device over loopback twice.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Tests
{
    // A started process and the lines it printed; ended on Dispose.
    sealed class Run : IDisposable
    {
        readonly Process process = new Process();
        /// <summary>
        /// Filled on the event thread and emptied in WaitFor, so TryTake can block until the next
        /// line arrives.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        public readonly List<string> Output = new List<string>();

        public Run(string folder, string file, params string[] args)
        {
            process.StartInfo = new ProcessStartInfo(file, args) { WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true };
            process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
        }

        // Reads output up to a line that holds text.
        public void WaitFor(string text)
        {
            // The 20-second limit applies to each line, not to the whole wait, so a program that
            // keeps printing other lines never times out here.
            while (lines.TryTake(out string line, 20000))
            {
                Output.Add(line);
                if (line.Contains(text))
                    return;
            }
            throw new TimeoutException($"No '{text}' in:\n{string.Join("\n", Output)}");
        }

        /// <summary>
        /// An empty line, which is the Enter that the programs wait for at their prompts.
        /// </summary>
        public void Enter() => process.StandardInput.WriteLine();

        public void Dispose()
        {
            // Kill(true) also ends the process's descendants, and the wait lets the process finish
            // before the folder or port is reused.
            process.Kill(true);
            process.WaitForExit();
        }
    }

    public class ProgramTests
    {
        /// <summary>
        /// If BaseDirectory is Root/tests/bin/Debug/net8.0/, four levels up is Root, and Built then
        /// gives, for example, Root/stubs/Device/bin/Debug/net8.0/Device.dll.
        /// </summary>
        static readonly string Root = Path.GetFullPath(AppContext.BaseDirectory + "../../../../");

        // The built program, in the configuration of these tests.
        static string Built(string project, string name) =>
            Path.Combine(Root, project, Path.GetRelativePath(Root + "tests", AppContext.BaseDirectory), name + ".dll");

        // As the README runs it: socat's pty pair, then the device on COM1.device unless deviceArgs
        // is null, then the program on COM1, in one folder; Enter at its prompt.
        static List<string> OverSerial(string project, string name, params string[] deviceArgs)
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            try
            {
                using var cable = new Run(folder, "socat", "pty,raw,echo=0,link=COM1", "pty,raw,echo=0,link=COM1.device");
                // Waits at most 100 × 100 ms = 10 s for socat's two links, then goes on either
                // way.
                for (int i = 0; i < 100 && !(File.Exists(folder + "/COM1") && File.Exists(folder + "/COM1.device")); i++)
                    Thread.Sleep(100);
                // With null, nothing answers on COM1.device, so the program's read can only time
                // out.
                using var device = deviceArgs == null ? null : new Run(folder, "dotnet", [Built("stubs/Device", "Device"), "COM1.device", .. deviceArgs]);
                // The device must be listening before the program sends its first request.
                device?.WaitFor("ready");
                using var program = new Run(folder, "dotnet", Built(project, name));
                program.WaitFor("Press enter to exit....");
                program.Enter();
                // The using variables are disposed in reverse order (program, device, cable)
                // before finally deletes the folder.
                return program.Output;
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ConvertDataTypePrintsEachConversion()
        {
            using var program = new Run(Root, "dotnet", Built("002_ConvertDataType/src", "ConvertDataType"));
            // The ten Enters wait in the input pipe, so no prompt blocks the run.
            for (int i = 0; i < 10; i++)
                program.Enter();
            program.WaitFor("65501");
            Assert.Equal(["-65532", "890463152", "FFFF", "123.4560", "-20", "uintData[0] = 4", "uintData[1] = 65535", "uintData[0] = 25520",
                "uintData[1] = 13587", "65516", "uintData[0] = 29884", "uintData[1] = 17247", "65501"], program.Output);
        }

        [Fact]
        public void CoilStatusWritesCoil22AndReadsCoils20To29()
        {
            // DO[i] is coil 20 + i. Coils 25 and 29 are preset, and 22 is the one named as
            // written, so exactly DO[2], DO[5] and DO[9] read True.
            List<string> output = OverSerial("001_coilstatus/src", "coil_status", "c25=1", "c29=1");
            Assert.Equal(Enumerable.Range(0, 10).Select(i => $"DO[{i}] = {i is 2 or 5 or 9}").Append("Press enter to exit...."), output);
        }

        [Fact]
        public void InputRegisterReadsFiveFloatsLowWordFirst()
        {
            // Each float takes two registers, low word first. For AI[1], 0 then 16256 (0x3F80)
            // give 0x3F800000, the bits of 1.0f.
            List<string> output = OverSerial("003_inputregister/src", "input_register", "i480=59769,17142,0,16256,0,49184,0,0,0,16128");
            Assert.Equal(["AI[0] = 123.456", "AI[1] = 1", "AI[2] = -2.5", "AI[3] = 0", "AI[4] = 0.5", "Press enter to exit...."], output);
        }

        [Fact]
        public void InputRegisterPrintsTheTimeoutOfASilentDevice()
        {
            List<string> output = OverSerial("003_inputregister/src", "input_register", null);
            Assert.Equal(["The operation has timed out.", "Press enter to exit...."], output);
        }

        [Fact]
        public void ReConnectPollsOnceTheDeviceIsUpAndReconnectsAfterItIsLost()
        {
            // The child process inherits this environment, so ReConnect sees the loopback address
            // where the device listens.
            Environment.SetEnvironmentVariable("MODBUS_IP", "127.0.0.1");
            using var program = new Run(Root, "dotnet", Built("004_ReConnect/src", "ReConnect"));
            // Distinct values in each round (100–109, then 200–209) keep lines from the first
            // round from passing for the second.
            foreach (int first in new[] { 100, 200 })
            {
                // Device down: the connect or the next read fails, and ReConnect tries again.
                program.WaitFor("Network:False");
                // Disposed at the end of each round, so the second round starts with the device
                // down again.
                using var device = new Run(Root, "dotnet", Built("stubs/Device", "Device"), "tcp", "i0=" + string.Join(",", Enumerable.Range(first, 10)));
                program.WaitFor("Network:True");
                program.WaitFor("register[9]");
                // Output ends at the register[9] line that WaitFor consumed, so its last ten lines
                // are the latest poll.
                Assert.Equal(Enumerable.Range(0, 10).Select(i => $"register[{i}] = {first + i}"), program.Output.TakeLast(10));
            }
        }
    }
}
