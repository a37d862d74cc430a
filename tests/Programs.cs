using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using NUnit.Framework;

namespace MideRio.Tests
{
    // Runs the built programs as their callers do: each .exe handed to Process.Start (Mono runs it),
    // with the kernel32 stand-in preloaded.
    internal static class Programs
    {
        public static readonly string Bin =
            Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "..", "..", "..", "..", "bin"));

        [DllImport("libc", SetLastError = true)]
        private static extern int prctl(int option, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

        [DllImport("libc", SetLastError = true)]
        private static extern int waitpid(int pid, out int status, int options);

        [DllImport("libc")]
        private static extern int kill(int pid, int signal);

        // Processes that lose their parent (the helper once the client exits, its watcher) become
        // children of this one, so that their exit codes can be read.
        static Programs()
        {
            prctl(36, (IntPtr)1, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }

        public static int Run(string exe, string arguments, params string[] environment)
        {
            string output;
            return Run(exe, arguments, false, out output, environment);
        }

        public static int Run(string exe, string arguments, out string output, params string[] environment)
        {
            return Run(exe, arguments, true, out output, environment);
        }

        // Standard output is read only when asked: the children that a program starts would hold it open.
        private static int Run(string exe, string arguments, bool readOutput, out string output, string[] environment)
        {
            var info = new ProcessStartInfo(Path.Combine(Bin, exe), arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = readOutput
            };
            // Every run preloads this library. Extra entries are applied afterwards, so they can
            // override it. Each entry must contain '=', and it is split at the first '=', so a
            // value may itself contain '='.
            info.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Bin, "libkernel32.so");
            foreach (var pair in environment)
            {
                var at = pair.IndexOf('=');
                info.EnvironmentVariables[pair.Substring(0, at)] = pair.Substring(at + 1);
            }
            using (var process = Process.Start(info))
            {
                // The output is read to the end before waiting, so that a full pipe cannot stall
                // the child. A run longer than 180 seconds fails the test instead of hanging it.
                output = readOutput ? process.StandardOutput.ReadToEnd() : null;
                Assert.That(process.WaitForExit(180000), Is.True, exe + " did not exit");
                return process.ExitCode;
            }
        }

        // The exit code of a process that this one inherits (once its parent has exited) or has inherited.
        public static int WaitForOrphan(int pid)
        {
            var deadline = DateTime.UtcNow.AddSeconds(180);
            int status;
            int result;
            // Polls until waitpid reports this pid. On timeout the result stays different from
            // pid, and the assertion below fails.
            while ((result = waitpid(pid, out status, 1)) != pid && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(50);
            }
            Assert.That(result, Is.EqualTo(pid), "process " + pid + " did not end as a child of the tests");
            return (status >> 8) & 0xff;
        }

        public static void Kill(int pid)
        {
            // The kill does not wait for the process to end, so this waits until it has.
            kill(pid, 9);
            WaitForEnd(pid);
        }

        // Waits until the process has ended, whoever reaps it.
        public static void WaitForEnd(int pid)
        {
            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    // A zombie counts as ended. A missing /proc entry means the process has
                    // already been reaped. After 10 seconds this returns without failing.
                    if (File.ReadAllText("/proc/" + pid + "/stat").Contains(") Z ")) return;
                }
                catch (IOException)
                {
                    return;
                }
                Thread.Sleep(10);
            }
        }

        // The command lines (arguments after the runtime) of the running processes.
        public static List<KeyValuePair<int, string[]>> CommandLines()
        {
            var lines = new List<KeyValuePair<int, string[]>>();
            foreach (var pid in Pids())
            {
                try
                {
                    // The entries are separated by NUL. Kernel threads have an empty command line,
                    // which splits into a single entry and is skipped.
                    var arguments = File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Split('\0');
                    if (arguments.Length > 1) lines.Add(new KeyValuePair<int, string[]>(pid, arguments));
                }
                catch (IOException)
                {
                }
            }
            return lines;
        }

        // Ends what the programs left running under the folder, and reaps what this process inherited.
        public static void EndAll(string folder)
        {
            var self = Process.GetCurrentProcess().Id;
            foreach (var line in CommandLines())
            {
                // Processes are matched by the folder appearing anywhere in their arguments. This
                // process is skipped even when its own command line names the folder.
                if (line.Key != self && string.Join(" ", line.Value).Contains(folder)) Kill(line.Key);
            }
            int status;
            foreach (var pid in Pids())
            {
                try
                {
                    var stat = File.ReadAllText("/proc/" + pid + "/stat");
                    // Parsing starts after the last ')' because the command name may contain
                    // spaces or ')'. After it come the state and then the parent pid, and only
                    // zombies of this process are reaped.
                    var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                    if (fields[0] == "Z" && fields[1] == self.ToString()) waitpid(pid, out status, 1);
                }
                catch (IOException)
                {
                }
            }
        }

        private static IEnumerable<int> Pids()
        {
            foreach (var directory in Directory.GetDirectories("/proc"))
            {
                int pid;
                if (int.TryParse(Path.GetFileName(directory), out pid)) yield return pid;
            }
        }
    }
}
