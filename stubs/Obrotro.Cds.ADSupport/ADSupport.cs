// Stand-in for the maker's library Obrotro.Cds.ADSupport and the domain controller behind it: the
// directory is the registry key HKLM\SOFTWARE\Obrotro\ADSupport\Computers, whose value names are
// computer names and whose data are their SIDs.
using System;
using System.Security.Principal;
using Microsoft.Win32;

namespace Obrotro.Cds.ADSupport
{
    public interface IADSupportProvider : IDisposable
    {
        SecurityIdentifier FindThisComputerSid();
    }

    public static class ADSupport
    {
        public static IADSupportProvider CreateProvider()
        {
            return new RegistryDirectoryProvider();
        }

        private class RegistryDirectoryProvider : IADSupportProvider
        {
            public SecurityIdentifier FindThisComputerSid()
            {
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
                using (RegistryKey computers = baseKey.OpenSubKey(@"SOFTWARE\Obrotro\ADSupport\Computers"))
                {
                    string sid = computers?.GetValue(Environment.MachineName) as string;
                    if (string.IsNullOrEmpty(sid)) throw new InvalidOperationException($"Computer {Environment.MachineName} not found in the directory");
                    return new SecurityIdentifier(sid);
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
