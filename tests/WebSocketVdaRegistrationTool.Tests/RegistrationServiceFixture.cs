/*
 * Starts the registration service process once per test class, since RegistrationTests takes it as
 * a class fixture. The service and cert-sync both run in Folder: the service writes cert.pem
 * there, and cert-sync records the trust under XDG_CONFIG_HOME set to that same folder. NewTool
 * then gives each tool run that XDG_CONFIG_HOME, so the tool accepts the service's certificate
 * without touching the user's own trust settings. Output collects the service's console lines for
 * the tests to search. The constructor returns only after the service reports that it is
 * listening.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Obrotro.WebSocketVdaRegistrationTool.Tests
{
    /// <summary>
    /// Starts the registration service stand-in (built with the solution) on a free localhost port
    /// and makes Mono trust its certificate in a folder of its own (XDG_CONFIG_HOME).
    /// </summary>
    public class RegistrationServiceFixture : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "registration-service-" + Guid.NewGuid());
        public readonly string Url;
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process service;

        public RegistrationServiceFixture()
        {
            Directory.CreateDirectory(Folder);
            // Port 0 lets the system choose a free port. The listener is stopped again so that the
            // service can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"https://localhost:{port}/register";

            // For a test output folder such as
            // root/tests/WebSocketVdaRegistrationTool.Tests/bin/Debug/<framework>, Parent is
            // Debug. Five Parent steps reach root.
            var testFolder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string configuration = testFolder.Parent.Name;
            string root = testFolder.Parent.Parent.Parent.Parent.Parent.FullName;
            string dll = Path.Combine(root, "stubs", "RegistrationService", "bin", configuration, "net10.0", "RegistrationService.dll");
            // The test constants are passed here, so the service accepts exactly the token,
            // customer id and user id that GoodArguments sends.
            service = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" {port} {ArgumentTests.Token} {ArgumentTests.CustomerId} {ArgumentTests.UserId}")
            {
                WorkingDirectory = Folder,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Lines arrive on another thread, so both writing and reading the buffer lock it.
            service.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
            service.BeginOutputReadLine();
            // The service prints this line only after StartAsync, so requests can be sent once it
            // appears. It waits up to 60 seconds and throws with what was printed so far.
            if (!SpinWait.SpinUntil(() => Output.Contains("stand-in listening"), 60000)) throw new TimeoutException(Output);

            var certSync = new ProcessStartInfo("cert-sync", "--user cert.pem") { WorkingDirectory = Folder, UseShellExecute = false, RedirectStandardOutput = true };
            certSync.EnvironmentVariables["XDG_CONFIG_HOME"] = Folder;
            using (Process process = Process.Start(certSync))
            {
                // Reading the output to its end before waiting keeps cert-sync from blocking on a
                // full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>A tool run that trusts the stand-in, on a registry as an installed broker agent leaves it.</summary>
        public ToolProcess NewTool()
        {
            var tool = new ToolProcess();
            tool.EnvironmentVariables["XDG_CONFIG_HOME"] = Folder;
            // Status 1 is Stopped, so the broker agent counts as installed but not running. The
            // tests then expect 4 (Running) after a registration.
            tool.SetValue(ToolProcess.BrokerAgentKey, "Status", 1);
            tool.CreateKey(ToolProcess.WebSocketKey);
            tool.CreateKey(ToolProcess.ObrotroControlKey);
            return tool;
        }

        public void Dispose()
        {
            service.Kill();
            service.Dispose();
        }
    }
}
