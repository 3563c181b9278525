namespace Obrotro.WebSocketVdaRegistrationTool
{
    /// <summary>
    /// Process exit codes of the tool; every exit goes through RegistrationTool.Exit.
    /// </summary>
    public enum ExitCodes
    {
        Success = 0,
        InvalidArgument = 1,
        BrokerAgentNotFound = 2,
        InternalError = 3,
        TimedOut = 4,
        TokenInvalid = 5
    }
}
