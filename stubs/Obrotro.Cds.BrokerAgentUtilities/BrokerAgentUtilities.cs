// Stand-in for the maker's library Obrotro.Cds.BrokerAgentUtilities, which no registry serves:
// the registry value names, the virtual SID of an Azure AD object id, and the machine's join state
// read where Windows records it in the registry.
using System;
using Microsoft.Win32;

namespace Obrotro.Cds.BrokerAgentUtilities
{
    /// <summary>
    /// Each member's name is the name of the registry value it stands for.
    /// </summary>
    public enum RegistryKeyValues
    {
        PublicKey,
        PrivateKey,
        PrivateKeyTimeStamp,
        CustomerId,
        VdaHostId,
        SiteAddress,
        VirtualSiteId,
        VirtualSid,
        Enabled,
        NonDomainJoinedMode,
        AzureADJoinType
    }

    public static class ComputerAccountVirtualSid
    {
        /// <summary>
        /// "S-1-12-1-" followed by the object id's 16 bytes read as four little-endian unsigned
        /// 32-bit numbers.
        /// </summary>
        public static string ToSid(Guid objectId)
        {
            byte[] bytes = objectId.ToByteArray();
            return "S-1-12-1-" + string.Join("-", BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4),
                BitConverter.ToUInt32(bytes, 8), BitConverter.ToUInt32(bytes, 12));
        }
    }

    public enum AzureADJoinedType
    {
        UNKNOWN = -1,
        NOT_JOINED = 0,
        AAD_JOINED = 1,
        HYBRID_AAD_JOINED = 2
    }

    public static class AzureADHelper
    {
        /// <summary>
        /// Azure AD joined when CloudDomainJoin\JoinInfo has a subkey; hybrid when the machine is
        /// also in a domain (Tcpip\Parameters has a non-empty Domain).
        /// </summary>
        public static AzureADJoinedType GetAzureADJoinedType()
        {
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default))
            using (RegistryKey joinInfo = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\CloudDomainJoin\JoinInfo"))
            using (RegistryKey tcpip = baseKey.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters"))
            {
                if (joinInfo == null || joinInfo.SubKeyCount == 0) return AzureADJoinedType.NOT_JOINED;
                string domain = tcpip?.GetValue("Domain") as string;
                return string.IsNullOrEmpty(domain) ? AzureADJoinedType.AAD_JOINED : AzureADJoinedType.HYBRID_AAD_JOINED;
            }
        }
    }
}
