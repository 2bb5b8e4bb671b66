using System.Diagnostics;
using System.Threading.Tasks;

namespace ProcessThreads
{
    public class ProcessRunner
    {
        /// <summary>
        /// Runs a program and waits for it to end, collecting what it writes
        /// </summary>
        /// <param name="strExecutable">The path to the program</param>
        /// <param name="strArguments">The command line arguments of the program</param>
        /// <param name="intTimeout">Milliseconds to wait before the program is killed, 0 waits without a limit</param>
        /// <param name="strOutput">The standard output of the program</param>
        /// <param name="strError">The standard error of the program</param>
        /// <param name="intExitCode">The exit code of the program</param>
        public void RunProcess(string strExecutable, string strArguments, int intTimeout, out string strOutput, out string strError, out int intExitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(strExecutable, strArguments);
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read at once so that neither can fill up and block the program.
                Task<string> taskOutput = process.StandardOutput.ReadToEndAsync();
                Task<string> taskError = process.StandardError.ReadToEndAsync();
                if (process.WaitForExit(intTimeout > 0 ? intTimeout : -1) == false)
                {
                    process.Kill(true);
                }
                process.WaitForExit();
                strOutput = taskOutput.Result;
                strError = taskError.Result;
                intExitCode = process.ExitCode;
            }
        }
    }
}
