/*
 * Hosts the embedded main script: runs it in an in-process PowerShell runspace with the
 * command-line arguments as its positional arguments, writes each output object to standard output
 * and each error record to standard error, and returns 1 when the script had errors, else 0.
 * Ctrl+C during a latency run cancels the run and keeps the process alive, so the summary of the
 * samples taken so far is still printed; otherwise Ctrl+C ends the program as usual.
 */
using System;
using System.Management.Automation;
using ZeroHook.DpcBench;
using ZeroHook.Properties;

namespace ZeroHook
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
            {
                if (!ZhDpcTimer.IsRunning) return;
                ZhDpcTimer.Cancel();
                e.Cancel = true;
            };
            using (PowerShell ps = PowerShell.Create())
            {
                ps.AddScript(Resources.MainScript);
                foreach (string arg in args) ps.AddArgument(arg);
                foreach (PSObject o in ps.Invoke()) Console.Out.WriteLine(o);
                foreach (ErrorRecord e in ps.Streams.Error) Console.Error.WriteLine(e);
                return ps.HadErrors ? 1 : 0;
            }
        }
    }
}
