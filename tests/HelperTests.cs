/*
 * Runs two small helper programs in-process through their entry points and checks what they leave
 * behind. LaunchProcess must start a script given one or two arguments, and must not start it with
 * three. KillRuningInstance must end a process named SoldaRa and leave another process running
 * that differs only by name.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    public class HelperTests
    {
        static void RunMain(string aAssembly, params string[] aArgs)
        {
            Assembly.Load(aAssembly).EntryPoint.Invoke(null, new object[] { aArgs });
        }

        static bool WaitFor(Func<bool> aCondition)
        {
            // Polls up to 50 times at 100 ms, about five seconds, then checks once more so the
            // result reflects the latest state.
            for (int i = 0; i < 50 && !aCondition(); i++)
            {
                Thread.Sleep(100);
            }
            return aCondition();
        }

        [Fact]
        public void LaunchProcessStartsWithOneOrTwoArguments()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "run.sh");
            // The script touches its first argument, or its own path plus ".one" when it gets
            // none. Each run therefore leaves its own file.
            File.WriteAllText(script, "#!/bin/sh\ntouch \"${1:-$0.one}\"\n");
            Process.Start("chmod", "+x " + script).WaitForExit();

            RunMain("LaunchProcess", script);
            RunMain("LaunchProcess", script, Path.Combine(dir, "two"));
            RunMain("LaunchProcess");
            // With three arguments no file named three may appear. The later half-second wait
            // gives a script started anyway time to create it.
            RunMain("LaunchProcess", script, Path.Combine(dir, "three"), "x");

            Assert.True(WaitFor(() => File.Exists(script + ".one")));
            Assert.True(WaitFor(() => File.Exists(Path.Combine(dir, "two"))));
            Thread.Sleep(500);
            Assert.False(File.Exists(Path.Combine(dir, "three")));
        }

        static Process StartNamed(string aName)
        {
            // A copy of the Mono runtime named aName gives that name to the process it runs.
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string runtime = Path.Combine(dir, aName);
            // readlink -f resolves the path through any symlinks, so cp copies the runtime binary
            // itself.
            Process.Start("sh", "-c 'cp \"$(readlink -f \"$(command -v mono)\")\" " + runtime + "'").WaitForExit();
            // Both copies run SoldaRa.exe with the same argument, so the two processes differ only
            // in name.
            var process = Process.Start(new ProcessStartInfo(runtime, "\"" + Path.GetFullPath("SoldaRa.exe") + "\" NoService") { UseShellExecute = false });
            // The kill helper runs only once the new name is visible in the process list.
            Assert.True(WaitFor(() => Process.GetProcessById(process.Id).ProcessName == aName));
            return process;
        }

        [Fact]
        public void KillRuningInstanceEndsSoldaRaOnly()
        {
            Process soldaRa = StartNamed("SoldaRa");
            Process other = StartNamed("Other");
            try
            {
                RunMain("KillRuningInstance");
                Assert.True(soldaRa.WaitForExit(5000));
                Assert.False(other.HasExited);
            }
            finally
            {
                // Cleanup kills whatever is left, so a failed assertion leaves no process running.
                if (!soldaRa.HasExited)
                {
                    soldaRa.Kill();
                }
                other.Kill();
            }
        }
    }
}
