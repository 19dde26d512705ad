/*
 * Helpers for tests that start build-output programs under Mono with redirected output, and that
 * need a free loopback port.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Allarel.Tests
{
    /// <summary>Starts a program of the build output under Mono, as the README does.</summary>
    static class Child
    {
        public static Process Start(string exe, string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args)
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
        }
        public static int Run(string args, out string output, out string error)
        {
            using (var process = Start("Allarel.exe", args))
            {
                // Stderr is drained asynchronously while stdout is read to its end. Reading the
                // two one after the other could block if the child fills the pipe nobody is
                // reading.
                var errors = process.StandardError.ReadToEndAsync();
                output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                error = errors.Result;
                return process.ExitCode;
            }
        }
        public static int FreePort()
        {
            // Port 0 lets the OS choose a free port. The listener is stopped before returning so
            // the caller can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            try { return ((IPEndPoint)probe.LocalEndpoint).Port; } finally { probe.Stop(); }
        }
    }
}
