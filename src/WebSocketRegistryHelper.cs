/*
 * Manages the WebSocket subkey of a broker agent service entry under HKLM and the values written
 * into it. InitializeWebsocketKey must run first: it opens the key writable or, when absent,
 * creates it and replaces its permissions with explicit rules, keeping the handle in WebsocketKey.
 * The save and read methods go through that handle and throw ArgumentException while it is null.
 * SaveAzureADJoinedType is separate, writing to its own Control key that it opens and closes
 * itself.
 */
using Obrotro.Cds.BrokerAgentUtilities;
using System;
using System.Security.AccessControl;
using Microsoft.Win32;

using static Microsoft.Win32.RegistryKey;

namespace Obrotro.WebSocketVdaRegistrationTool
{
    public class WebsocketRegistryHelper
    {
        /// <summary>
        /// Open writable handle shared by every read and write in this class; null until
        /// InitializeWebsocketKey succeeds.
        /// </summary>
        private RegistryKey WebsocketKey;

        /// <summary>
        /// Each call opens a new handle to the default registry view of HKLM, so callers wrap it in
        /// using.
        /// </summary>
        private RegistryKey GetBaseKey()
        {
            return OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default);
        }

        public void InitializeWebsocketKey()
        {
            if (WebsocketKey == null)
            {
                using (RegistryKey rk = GetBaseKey())
                {
                    // Opened writable because values are set later; an existing key keeps its
                    // current permissions.
                    WebsocketKey = rk?.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket", true);
                    if (WebsocketKey == null)
                    {
                        CreateWebsocketKey();
                        // Permissions are rewritten only for a key created in this call.
                        CreateBrokerAgentAcls();
                    }
                }
            }
        }

        /// <summary>
        /// The class has no Dispose, so the handle is released only when this finalizer runs.
        /// </summary>
        ~WebsocketRegistryHelper()
        {
            WebsocketKey?.Dispose();
            WebsocketKey = null;
        }

        private void CreateWebsocketKey()
        {
            using (RegistryKey rk = GetBaseKey())
            {
                // CreateSubKey also opens the key if it appeared meanwhile, and returns it
                // writable.
                WebsocketKey = rk?.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\ObrotroBrokerAgent\WebSocket", true);
            }
        }

        private void CreateBrokerAgentAcls()
        {
            var regKey = WebsocketKey;
            if (regKey != null)
            {
                RegistrySecurity regSecurity = regKey.GetAccessControl();
                if (regSecurity != null)
                {
                    // Turns off inheritance and drops inherited rules, so only the three explicit
                    // allow rules below grant access.
                    regSecurity.SetAccessRuleProtection(true, false);

                    // Allow only Administrators
                    regSecurity.AddAccessRule(new RegistryAccessRule("Administrators",
                        RegistryRights.ReadKey | RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions,
                        AccessControlType.Allow));

                    // Allow only System
                    regSecurity.AddAccessRule(new RegistryAccessRule("System",
                        RegistryRights.ReadKey | RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions,
                        AccessControlType.Allow));

                    // Allow only BrokerAgent Service
                    regSecurity.AddAccessRule(new RegistryAccessRule(@"NT SERVICE\brokeragent",
                        RegistryRights.ReadKey | RegistryRights.QueryValues | RegistryRights.SetValue | RegistryRights.CreateSubKey | RegistryRights.EnumerateSubKeys | RegistryRights.Notify | RegistryRights.Delete | RegistryRights.ReadPermissions,
                        AccessControlType.Allow));

                    // The rule changes exist only in memory until written to the key here.
                    regKey.SetAccessControl(regSecurity);
                }
            }
        }

        public void SaveWebSocketKeyInfo(string publicKey, string privateKey, string customerId = null, string vdaInstanceId = null, string virtualSid = null, string siteAddress = null, string virtualSiteId = null)
        {
            // Both key halves are required; the other arguments are optional and skipped when null
            // or empty, leaving any earlier stored value untouched.
            if (publicKey == null) throw new ArgumentNullException(nameof(publicKey));
            if (privateKey == null) throw new ArgumentNullException(nameof(privateKey));

            SaveRegistryKeyValue(RegistryKeyValues.PublicKey, publicKey);
            SaveRegistryKeyValue(RegistryKeyValues.PrivateKey, privateKey);
            // Round-trip "O" format of the UTC time, ending in Z, records when this private key
            // was stored.
            SaveRegistryKeyValue(RegistryKeyValues.PrivateKeyTimeStamp, DateTime.UtcNow.ToString("O"));

            if (!String.IsNullOrEmpty(customerId)) SaveRegistryKeyValue(RegistryKeyValues.CustomerId, customerId);
            if (!String.IsNullOrEmpty(vdaInstanceId)) SaveRegistryKeyValue(RegistryKeyValues.VdaHostId, vdaInstanceId);
            if (!String.IsNullOrEmpty(siteAddress)) SaveRegistryKeyValue(RegistryKeyValues.SiteAddress, siteAddress);
            if (!String.IsNullOrEmpty(virtualSiteId)) SaveRegistryKeyValue(RegistryKeyValues.VirtualSiteId, virtualSiteId);

            if (!String.IsNullOrEmpty(virtualSid)) SaveRegistryKeyValue(RegistryKeyValues.VirtualSid, virtualSid);
        }

        /// <summary>
        /// Value names are the enum member names; a value not present returns null rather than
        /// throwing.
        /// </summary>
        public object GetRegistryKeyValue(RegistryKeyValues key)
        {
            var regKey = WebsocketKey;
            if (regKey != null)
            {
                return regKey.GetValue(key.ToString());
            }

            throw new ArgumentException("WebsocketKey not found");
        }

        /// <summary>
        /// SetValue picks the kind from the object: an int becomes a DWORD and a string a string
        /// value, as the callers here pass.
        /// </summary>
        public void SaveRegistryKeyValue(RegistryKeyValues key, object value)
        {
            var regKey = WebsocketKey;
            if (regKey != null)
            {
                regKey.SetValue(key.ToString(), value);
            }
            else
            {
                throw new ArgumentException("WebsocketKey not found");
            }
        }
        
        public void SaveAzureADJoinedType()
        {
            AzureADJoinedType azureADJoinedType = AzureADHelper.GetAzureADJoinedType();
            Log.Instance.Info($"GetAzureADJoinedType {azureADJoinedType}");
            // A negative join type writes nothing and returns quietly.
            if (azureADJoinedType < 0) return;
            using (RegistryKey regk = GetBaseKey())
            {
                using (RegistryKey regKey = regk?.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Obrotro", true))
                {
                    // This key is opened, not created, so it must already exist; the
                    // ArgumentException ends ExecuteAsync with InvalidArgument.
                    if (regKey == null) throw new ArgumentException(@"registryKey SYSTEM\CurrentControlSet\Control\Obrotro not found");
                    regKey.SetValue(RegistryKeyValues.AzureADJoinType.ToString(), (int)azureADJoinedType);
                }
            }
        }
    }
}
