/*
 * JSON body of the registration POST; Newtonsoft.Json writes each public property under its own
 * name, internal setters included.
 */
namespace Obrotro.WebSocketVdaRegistrationTool
{
    class TokenServiceRegistrationModel
    {
        public string UserId { get; set; }
        public string MachineId { get; set; }
        public string MachineDomainSid { get; set; }
        public string MachineName { get; internal set; }
        public string RegionName { get; internal set; }
        public string PublicServiceKey { get; internal set; }
    }
}
