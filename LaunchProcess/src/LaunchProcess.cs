using System;
using System.Linq;
using System.Diagnostics;

namespace LaunchProcess
{
    /// <summary>
    /// Main returns once Process.Start hands off, never waiting on the started process, so the
    /// calling installer step is not held up.
    /// </summary>
    class LaunchProcess
    {
        static void Main(string[] args)
        {
            // Any count other than one or two, including zero, falls through and exits without
            // starting anything.
            var count = args.Count();
            // If one parameter is passed, use it as the file/process to launch
            if (count == 1)
            {                
                Process.Start(args[0]);
            }
            // If two parameters are passed, the first is the file/process to launch, and the second is the parameters to pass to it
            else if (count == 2)
            {                
                // The second argument is passed as one string, so several arguments for the target
                // must arrive quoted together.
                Process.Start(args[0], args[1]);
            }
        }
    }
}
