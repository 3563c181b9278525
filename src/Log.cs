/*
 * Shares one NLog logger, created once for the class, across the tool's code.
 */
using NLog;

#pragma warning disable CA1724 // Type name conflicts with namespace name

namespace Obrotro.WebSocketVdaRegistrationTool
{
    static class Log
    {
        public static readonly Logger Instance = LogManager.GetCurrentClassLogger();
    }
}
