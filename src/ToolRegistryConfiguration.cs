/*
 * Reads one optional flag from HKLM that decides whether registration is handed to a connector; a
 * missing key or value, a non-integer value, or any exception all count as disabled.
 */
using System;
using static Microsoft.Win32.RegistryKey;

namespace Obrotro.WebSocketVdaRegistrationTool
{
    internal static class ToolRegistryConfiguration
    {
        public static bool IsVdaRegistrationViaConnectorEnabled()
        {
            try
            {
                using (var baseKey = OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
                using (var rk = baseKey?.OpenSubKey(@"SOFTWARE\Obrotro\WebSocketVdaRegistrationTool", false))
                {
                    object value = rk?.GetValue("VdaRegistrationViaConnectorEnabled");

                    Log.Instance.Info($"VdaRegistrationViaConnectorEnabled value: {value}");

                    // A DWORD reads back as int, so only exactly 1 enables; 0, 2 or a string "1"
                    // give false.
                    return value is int intVal && intVal == 1;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error($"IsVdaRegistrationViaConnectorEnabled exception - {ex}");
                return false;
            }
        }
    }
}
