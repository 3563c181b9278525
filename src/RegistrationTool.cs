/*
 * Registers this machine as a WebSocket VDA with a token service, then stores the resulting
 * settings and restarts the agent services. ExecuteAsync drives a fixed sequence: ParseArgs fills
 * and validates the properties, the BrokerAgent service must exist, WebsocketRegistryHelper opens
 * or creates its registry key, a key pair is generated, RegisterWebsocketVdaAsync posts the public
 * key through SendHttpRequestAsync, and only after that succeeds are keys and flags written and
 * services restarted. Caught failures are mapped to ExitCodes values and end the process through
 * Exit, which calls Environment.Exit.
 */
using Obrotro.Cds.ADSupport;
using Obrotro.Cds.BrokerAgentUtilities;
using Obrotro.CloudServices.Security.Cryptography;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.ServiceProcess;
using System.Text;
using System.Threading.Tasks;

namespace Obrotro.WebSocketVdaRegistrationTool
{
    class RegistrationTool
    {
        /// <summary>
        /// Characters rejected anywhere in MachineName by ParseArgs; a leading '.' and more than 15
        /// characters are rejected separately.
        /// </summary>
        public readonly char[] DisallowedChars = { '\\', '/', ':', '*', '?', '"', '<', '>', '|' };

        /// <summary>
        /// Filled by ParseArgs; every argument-backed value except TransactionId and CorrelationId
        /// is checked non-empty before parsing returns.
        /// </summary>
        public string RegistrationToken { get; private set; }
        public string CustomerId { get; private set; }
        public string UserId { get; private set; }
        public string MachineId { get; private set; }
        /// <summary>
        /// Not an argument: ParseArgs derives it from MachineId after that parses as a Guid.
        /// </summary>
        public string VirtualSid { get; private set; }
        public string MachineName { get; private set; }
        public string RegionName { get; private set; }
        public string RegistrationUrl { get; private set; }
        public string SiteAddress { get; private set; }
        public string VirtualSiteId { get; private set; }
        public string TransactionId { get; private set; }
        public string CorrelationId { get; private set; }

        /// <summary>
        /// BrokerAgent must be installed for the tool to proceed; the upgrade agent is restarted
        /// only if present.
        /// </summary>
        private const string BrokerAgentServiceName = "BrokerAgent";
        private const string VdaUpgradeAgentServiceName = "ObrotroUpgradeAgent";

        // RegistrationTool Tool Entry Point
        public async Task ExecuteAsync(string[] args)
        {
            // ArgumentNullException derives from ArgumentException, so a missing required argument
            // also lands in the catch below and exits with InvalidArgument.
            try
            {
                //initalize
                ParseArgs(args);
                // The token is never written to the log; absent optional ids show as "(not
                // specified)".
                Log.Instance.Info($"Arguments passed -RegistrationUrl:'{RegistrationUrl}' -MachineId:{MachineId} -MachineName:{MachineName} -AzureRegionName:{RegionName} -CustomerId:{CustomerId} -UserId:{UserId} -SiteAddress:{SiteAddress} -VirtualSiteId: {VirtualSiteId} -RegistrationToken:[REDACTED] -TransactionId:{GetOptionalParameterLoggedValue(TransactionId)} -CorrelationId:{GetOptionalParameterLoggedValue(CorrelationId)}");
            }
            catch (ArgumentException ex)
            {
                Log.Instance.Error($"Error parsing arguments to the application: {ex}");
                Exit(ExitCodes.InvalidArgument);
                return;
            }

            //Check if agent is installed
            if (!IsServiceInstalled(BrokerAgentServiceName))
            {
                Log.Instance.Error($"Obrotro BrokerAgent not found - Please ensure that the BrokerAgent service is installed and running");
                Exit(ExitCodes.BrokerAgentNotFound);
                return;
            }

            WebsocketRegistryHelper registryHelper = new WebsocketRegistryHelper();
            try
            {
                // Must succeed before any Save call, since those throw ArgumentException while the
                // helper holds no key; a failure here exits with InternalError.
                registryHelper.InitializeWebsocketKey();
            }
            catch (Exception exception)
            {
                Log.Instance.Error(exception.ToString());
                Exit(ExitCodes.InternalError);
                return;
            }

            Log.Instance.Info("Generating KeyPair...");
            // The pair is created before contacting the service; only the public half is sent, and
            // both halves reach the registry only after registration succeeds.
            KeyPair keyPair = CryptoServiceProvider.GenerateKeyPair();

            try
            {
                // generate unique vda id if needed
                AzureADJoinedType joinedType = AzureADHelper.GetAzureADJoinedType();
                // Only hybrid Azure AD joined machines look up their domain SID; for others it
                // stays null and is serialized as a null MachineDomainSid.
                string machineAdDomainSid = (joinedType == AzureADJoinedType.HYBRID_AAD_JOINED) ? GetThisComputerAdSid() : null;

                // registration with token service
                await RegisterWebsocketVdaAsync(keyPair.PublicKey, machineAdDomainSid);
                // Reached only when the service answered with a success status; error statuses
                // were turned into exceptions by SendHttpRequestAsync.
                Log.Instance.Info("Websocket vda registration successful");

                // The stored instance id is MachineId alone, or MachineId, a hyphen and the SID
                // when one was found; for example MachineId G and SID S give G-S.
                string machineIdForVdaInstanceId = machineAdDomainSid != null ?  MachineId + "-" + machineAdDomainSid : MachineId;
               
                //save local settings
                registryHelper.SaveWebSocketKeyInfo(keyPair.PublicKey, keyPair.PrivateKey, CustomerId, machineIdForVdaInstanceId, VirtualSid, SiteAddress, VirtualSiteId);

                //disabling registry setting - websocket enabled to not trigger websocket registration .
                if (ToolRegistryConfiguration.IsVdaRegistrationViaConnectorEnabled())
                {
                    Log.Instance.Info("VdaRegistrationViaConnectorEnabled is enabled. WebSocket Enabled registry setting will be set to 0");
                    registryHelper.SaveRegistryKeyValue(RegistryKeyValues.Enabled, 0);
                }
                else
                {
                    // Any other outcome, including a read failure inside the check, writes 1.
                    registryHelper.SaveRegistryKeyValue(RegistryKeyValues.Enabled, 1);
                }

                // NonDomainJoinedMode is 1 for every join type except hybrid Azure AD joined,
                // which gets 0; ints are stored as DWORDs.
                registryHelper.SaveRegistryKeyValue(RegistryKeyValues.NonDomainJoinedMode, joinedType != AzureADJoinedType.HYBRID_AAD_JOINED ? 1 : 0);
                // Queries the join type again itself and writes it under a separate Control key,
                // which must already exist.
                registryHelper.SaveAzureADJoinedType();

                //restart services
                RestartService(BrokerAgentServiceName);
                // The BrokerAgent restart above rethrows on failure and ends in the general catch
                // with InternalError, while this restart passes false so its failure is only
                // logged.
                if (IsServiceInstalled(VdaUpgradeAgentServiceName))
                {
                    Log.Instance.Info("Obrotro VDA Upgrade Service found - restarting");
                    RestartService(VdaUpgradeAgentServiceName, false);
                }
            }
            catch (ArgumentException ex)
            {
                // Besides validation errors, a 400 response from the service arrives here, as does
                // a missing Control key in SaveAzureADJoinedType.
                Log.Instance.Error($"Error validating arguments during registration: {ex}");
                Exit(ExitCodes.InvalidArgument);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient signals the Timeout set in SendHttpRequestAsync, five minutes by
                // default, as TaskCanceledException.
                Log.Instance.Error("Application timed out waiting for a response: " + ex.Message);
                Exit(ExitCodes.TimedOut);
            }
            catch (AuthenticationException ex)
            {
                // Thrown by SendHttpRequestAsync for a 401 response, so the token is reported as
                // invalid.
                Log.Instance.Error(ex.ToString());
                Exit(ExitCodes.TokenInvalid);
            }
            catch (HttpRequestException ex)
            {
                // Any other non-success status, plus transport failures raised by HttpClient
                // itself.
                Log.Instance.Error(ex.ToString());
                Exit(ExitCodes.InternalError);
            }
            catch (Exception ex)
            {
                // Catches the rest, including InternalException from the SID lookup and
                // BrokerAgent restart failures.
                Log.Instance.Error($"Exception - {ex}");
                Exit(ExitCodes.InternalError);
            }

            // Runs only when no catch fired, since each catch calls Exit and Environment.Exit ends
            // the process.
            Exit(ExitCodes.Success);
        }

        /// <summary>
        /// Logs the numeric code and ends the whole process with it, so statements after a call to
        /// Exit do not run.
        /// </summary>
        public static void Exit(ExitCodes exitCode)
        {
            Log.Instance.Info($"Exiting the WebsocketRegistrationTool with code {(int)exitCode}");
            Environment.Exit((int)exitCode);
        }

        /// <summary>
        /// Sends one POST to RegistrationUrl with the JSON body; it completes normally only for a
        /// success status and otherwise throws as SendHttpRequestAsync maps it.
        /// </summary>
        public async Task RegisterWebsocketVdaAsync(string publicKey, string machineAdDomainSid)
        {
            string jsonString = JsonConvert.SerializeObject(new TokenServiceRegistrationModel
            {
                UserId = UserId,
                PublicServiceKey = publicKey,
                MachineName = MachineName,
                MachineId = MachineId,
                MachineDomainSid = machineAdDomainSid,
                RegionName = RegionName
            });

            await SendHttpRequestAsync(HttpMethod.Post, RegistrationUrl, jsonString);
        }

        /// <summary>
        /// Send http request, throw exception if error
        /// </summary>
        private async Task SendHttpRequestAsync(HttpMethod method, string host, string jsonString, int timeoutInMin = 5)
        {
            using (HttpClient client = new HttpClient())
            {
                // On expiry SendAsync throws TaskCanceledException, which ExecuteAsync maps to
                // TimedOut.
                client.Timeout = TimeSpan.FromMinutes(timeoutInMin);
                // UriBuilder supplies http when the value has no scheme, and the scheme is then
                // replaced with https either way.
                UriBuilder uriBuilder = new UriBuilder(host) { Scheme = Uri.UriSchemeHttps };

                using (HttpRequestMessage request = new HttpRequestMessage(method, uriBuilder.Uri))
                {
                    // The registration token travels only in this header; a 401 reply becomes
                    // AuthenticationException below.
                    request.Headers.Add("Authorization", "C365 token=" + RegistrationToken);
                    request.Headers.Add("Accept", "application/json");
                    request.Headers.Add("Accept-Encoding", "gzip");
                    request.Headers.Add("Obrotro-CustomerId", CustomerId);
                    // Without a TransactionId argument each request gets a freshly generated Guid,
                    // so separate calls are not linked by it.
                    request.Headers.Add("Obrotro-TransactionId", !String.IsNullOrEmpty(TransactionId) ? TransactionId : Guid.NewGuid().ToString());
                    if(!String.IsNullOrEmpty(CorrelationId))
                    {
                        request.Headers.Add("Obrotro-CorrelationId", CorrelationId);
                    }
                    request.Content = new StringContent(jsonString, Encoding.UTF8, "application/json");

                    var response = await client.SendAsync(request);
                    if (!response.IsSuccessStatusCode)
                    {
                        // The body is read only to build the error message, so the exception text
                        // carries the status name and the server's reply.
                        string message = await response.Content.ReadAsStringAsync();
                        // Example: 400 gives ArgumentException with text "BadRequest: <body>",
                        // ending as InvalidArgument; 401 gives AuthenticationException, ending as
                        // TokenInvalid.
                        if (response.StatusCode == HttpStatusCode.BadRequest)
                        {
                            throw new ArgumentException($"{response.StatusCode}: {message}");
                        }
                        else if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            throw new AuthenticationException($"{response.StatusCode}: {message}");
                        }
                        else
                        {
                            throw new HttpRequestException($"{response.StatusCode}: {message}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Enumerates all installed services and compares names ignoring case, so "brokeragent"
        /// matches BrokerAgent.
        /// </summary>
        private static bool IsServiceInstalled(string serviceName)
        {
            return ServiceController.GetServices().Any(s => s.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Stops the service if it is running or starting, waits up to one minute for Stopped,
        /// starts it and waits up to one minute for Running; each wait throws on timeout.
        /// </summary>
        private void RestartService(string serviceName, bool throwOnException = true)
        {
            Log.Instance.Info("Restart" + serviceName + " - Restart " + serviceName + " service...");
            using (ServiceController service = new ServiceController(serviceName))
            {
                try
                {
                    // Stopped and StopPending need no Stop call; the wait below covers them.
                    switch (service.Status)
                    {
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.Running:
                            service.Stop();
                            break;
                        default: break;
                    }
                    service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMinutes(1));
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
                }
                catch (Exception ex)
                {
                    Log.Instance.Error($"Restart{serviceName} - Exception {ex}");
                    // With throwOnException false the failure is only logged and the method
                    // returns as if done.
                    if (throwOnException) throw;
                }
                Log.Instance.Info("Restart" + serviceName + " - Restart " + serviceName + " service is completed!");
            }
        } 

        /// <summary>
        /// Reads each -Name:value argument into its property, then validates the set; each failed
        /// check throws ArgumentException or ArgumentNullException naming the parameter.
        /// </summary>
        private void ParseArgs(string[] args)
        {
            Log.Instance.Info("Initializing WebsocketVdaRegistrationTool ...");

            // Unrecognized arguments are ignored, and a repeated name overwrites the earlier
            // value.
            foreach (var arg in args)
            {
                // Only the lowered copy is matched; the value is cut from the original arg, so its
                // case is kept.
                string lowerInvariant = arg.ToLowerInvariant();
                if (lowerInvariant != null)
                {
                    // Help wins immediately: usage is printed and the process exits with 0 before
                    // any validation.
                    if (lowerInvariant.Equals("-help", StringComparison.OrdinalIgnoreCase))
                    {
                        Console.WriteLine(@"
                            Usage: WebSocketVdaRegistrationTool.exe -RegistrationUrl:<url> -RegistrationToken:<token> -MachineId:<machineid> -MachineName:<machinename> -AzureRegionName:<Region> -UserId:<userid> -CustomerId:<customerid>  -SiteAddress:<siteaddress> -VirtualSiteId:<virtualsiteid> [-TransactionId:<transactionid>] [-CorrelationId:<correlationid>]
                            RegistrationUrl - The URL for the Obrotro CloudPC Registration Service
                            RegistrationToken - The unique token id identifying the CloudPC user
                            MachineId - The CloudPC Machine's unique Azure AD OID
                            MachineName - The machine-friendly name for the CloudPC
                            AzureRegionName - The Azure Region Code of the CloudPC
                            CustomerId - The customer id as defined in Obrotro Cloud
                            UserId - The end user's Azure AD OID
                            SiteAddress - The http/websocket address of the Obrotro Site
                            VirtualSiteId - The unique id of the Obrotro Site
                            TransactionId (OPTIONAL) - A transactionId in the form of guid for tracing of operations
                            CorrelationId (OPTIONAL) - Should be set to the Client-RequestId value of the DataUploadMessage API call that triggered this CloudPC registration
                            ");
                        Environment.Exit(0);
                    }
                    else if (lowerInvariant.StartsWith("-registrationtoken:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        RegistrationToken = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-registrationurl:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        RegistrationUrl = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-machineid:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        MachineId = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-azureregionname:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        RegionName = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-customerid:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        CustomerId = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-machinename:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        MachineName = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-siteaddress:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        SiteAddress = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-virtualsiteid:", StringComparison.InvariantCulture))
                    {
                        // InvariantCulture is case-sensitive here, but matching still works
                        // because the compared text was already lowercased.
                        VirtualSiteId = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-userid:", StringComparison.InvariantCulture))
                    {
                        UserId = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-transactionid:", StringComparison.InvariantCulture))
                    {
                        TransactionId = GetArgumentParameter(arg);
                    }
                    else if (lowerInvariant.StartsWith("-correlationid:", StringComparison.InvariantCulture))
                    {
                        CorrelationId = GetArgumentParameter(arg);
                    }
                }
            }

            // Required values are checked in order and the first failure throws, so only one
            // problem is reported per run.
            if (string.IsNullOrEmpty(RegistrationToken)) throw new ArgumentNullException(nameof(RegistrationToken));

            if (string.IsNullOrEmpty(RegistrationUrl)) throw new ArgumentNullException(nameof(RegistrationUrl));
            // RelativeOrAbsolute accepts strings without a scheme too; SendHttpRequestAsync later
            // forces https.
            if (!Uri.IsWellFormedUriString(RegistrationUrl, UriKind.RelativeOrAbsolute)) throw new ArgumentException("Invalid URL format", nameof(RegistrationUrl));

            if (string.IsNullOrEmpty(MachineId)) throw new ArgumentNullException(nameof(MachineId));            
            // MachineId must parse as a Guid, which is then turned into VirtualSid; a non-Guid
            // such as "pc01" throws ArgumentException.
            if (Guid.TryParse(MachineId, out var vdaInstanceGuid))
                VirtualSid = ComputerAccountVirtualSid.ToSid(vdaInstanceGuid);
            else throw new ArgumentException("Invalid guid", nameof(MachineId));

            if (string.IsNullOrEmpty(RegionName)) throw new ArgumentNullException("AzureRegionName");
            // Only letters, digits and hyphens pass, so "abc-1" is accepted and "abc 1" is not.
            if (RegionName.Any(c => !char.IsLetterOrDigit(c) && c != '-')) throw new ArgumentException("Invalid format", "AzureRegionName");

            if (string.IsNullOrEmpty(CustomerId)) throw new ArgumentNullException(nameof(CustomerId));
            if (string.IsNullOrEmpty(MachineName)) throw new ArgumentNullException(nameof(MachineName));
            // Rejects names over 15 characters, names starting with '.', and any DisallowedChars;
            // "PC-01" passes, ".PC01" and "PC/01" fail.
            if (MachineName.Length > 15 || MachineName[0] == '.' || MachineName.Any(m => DisallowedChars.Contains(m))) throw new ArgumentException("Invalid format", nameof(MachineName));

            if (string.IsNullOrEmpty(SiteAddress)) throw new ArgumentNullException(nameof(SiteAddress));
            if (string.IsNullOrEmpty(VirtualSiteId)) throw new ArgumentNullException(nameof(VirtualSiteId));
            if (string.IsNullOrEmpty(UserId)) throw new ArgumentNullException(nameof(UserId));

            // TransactionId is optional but, when present, must parse as a Guid; the exception
            // message is just the parameter name.
            if (!string.IsNullOrEmpty(TransactionId) && !Guid.TryParse(TransactionId, out _)) throw new ArgumentException(nameof(TransactionId));
        }

        /// <summary>
        /// Returns everything after the first colon, so "-MachineName:PC01" gives "PC01" and later
        /// colons stay in the value.
        /// </summary>
        private static String GetArgumentParameter(string argument)
        {
            return argument.Substring(argument.IndexOf(':') + 1);
        }

        private static String GetOptionalParameterLoggedValue(string parameterValue)
        {
            if (!String.IsNullOrEmpty(parameterValue)) return parameterValue;

            return "(not specified)";
        }

        /// <summary>
        /// Reads this computer's domain SID through the AD support provider; every failure is
        /// logged and replaced by an InternalException with a fixed message, which ExecuteAsync
        /// ends as InternalError.
        /// </summary>
        private static string GetThisComputerAdSid()
        {
            try
            {
                // The provider is disposed when the lookup ends, whether it succeeds or throws.
                using (IADSupportProvider provider = ADSupport.CreateProvider())
                {
                    if (provider == null) throw new InternalException("ADSupport provider is null");
                    string sid = provider.FindThisComputerSid().ToString();
                    Log.Instance.Info($"AD domain computer SID: {sid}");
                    if (sid == null) throw new InternalException("Found AD domain computer SID is null");
                    return sid;
                }
            }
            catch (Exception ex)
            {
                Log.Instance.Error($"Find computer SID exception - {ex}");
                // The caught exception is not attached as the inner exception, so its detail
                // survives only in the log line above.
                throw new InternalException("Failed to find AD domain computer SID");
            }
        }
    }
}
