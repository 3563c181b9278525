/*
 * Property bag identifying a machine by user, machine id, virtual SID, service name and region.
 */
namespace Obrotro.WebSocketVdaRegistrationTool
{
    class TokenServiceDeletionModel
    {
        public string UserId { get; set; }
        public string MachineId { get; set; }
        public string VirtualSid { get; set; }
        public string ServiceName { get; internal set; }
        public string RegionName { get; internal set; }
    }
}
