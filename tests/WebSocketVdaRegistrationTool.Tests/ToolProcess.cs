/*
 * Each instance owns its own registry folder, which Run hands to the tool through
 * MONO_REGISTRY_PATH. CreateKey, SetValue and GetValue read and write that folder directly, one
 * directory per key with a values.xml file. Tests therefore seed the registry before Run and
 * inspect it afterwards without starting the tool. EnvironmentVariables adds extra settings to
 * every Run, as RegistrationServiceFixture does for certificate trust. Output keeps the last run's
 * standard output followed by its standard error.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Obrotro.WebSocketVdaRegistrationTool.Tests
{
    /// <summary>
    /// Runs the built tool under Mono with a fresh folder standing for the registry
    /// (MONO_REGISTRY_PATH), and reads and writes that folder as Mono lays it out.
    /// </summary>
    public class ToolProcess
    {
        public const string WebSocketKey = @"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket";
        /// <summary>
        /// The ServiceController class reads this key's Status value to learn the broker agent
        /// service's state.
        /// </summary>
        public const string BrokerAgentKey = @"SYSTEM\CurrentControlSet\Services\BrokerAgent";
        public const string ObrotroControlKey = @"SYSTEM\CurrentControlSet\Control\Obrotro";

        public readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid());
        public readonly Dictionary<string, string> EnvironmentVariables = new Dictionary<string, string>();

        public string Output { get; private set; }

        public int Run(params string[] args)
        {
            var startInfo = new ProcessStartInfo("mono")
            {
                Arguments = string.Join(" ", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebSocketVdaRegistrationTool.exe") }.Concat(args).Select(a => "\"" + a + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true
            };
            startInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = RegistryPath;
            // These are applied after MONO_REGISTRY_PATH, so an entry with that name would replace
            // it.
            foreach (var variable in EnvironmentVariables) startInfo.EnvironmentVariables[variable.Key] = variable.Value;
            using (Process process = Process.Start(startInfo))
            {
                // Standard error is drained asynchronously while standard output is read, so
                // neither pipe can fill and stall the tool.
                var error = process.StandardError.ReadToEndAsync();
                // The two streams are joined end to end, not interleaved in the order they were
                // written.
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                if (!process.WaitForExit(120000)) throw new TimeoutException(Output);
                return process.ExitCode;
            }
        }

        public void CreateKey(string key)
        {
            Directory.CreateDirectory(KeyFolder(key));
        }

        public void SetValue(string key, string name, object value)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            CreateKey(key);
            XElement values = File.Exists(file) ? XElement.Load(file) : new XElement("values");
            // Ints are written with type int, and anything else as text with type string. Setting
            // the same name twice adds a second element, and GetValue keeps returning the first
            // one.
            values.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", value is int ? "int" : "string"), value));
            File.WriteAllText(file, values.ToString());
        }

        /// <summary>The value's data as text, or null when the key or the value is missing.</summary>
        public string GetValue(string key, string name)
        {
            string file = Path.Combine(KeyFolder(key), "values.xml");
            if (!File.Exists(file)) return null;
            // Returns null when no element has the name; otherwise the first match's text, so the
            // int 4 reads back as "4".
            return XElement.Load(file).Elements("value").Where(v => (string)v.Attribute("name") == name).Select(v => v.Value).FirstOrDefault();
        }

        private string KeyFolder(string key)
        {
            // For WebSocketKey this gives
            // RegistryPath/LocalMachine/system/currentcontrolset/services/obrotrobrokeragent/websocket.
            // Key paths differing only in case therefore share a folder.
            return Path.Combine(RegistryPath, "LocalMachine", key.ToLowerInvariant().Replace('\\', Path.DirectorySeparatorChar));
        }
    }
}
