/*
 * Entry point that refuses to run unless the process is LocalSystem or in the Administrators role,
 * then hands the arguments to RegistrationTool.
 */
using System;
using System.Security.Principal;
using System.Threading.Tasks;

namespace Obrotro.WebSocketVdaRegistrationTool
{
    class Program
    {
        static async Task Main(string[] args)
        {
            if (!IsAdministratorOrSystem())
            {
                Console.WriteLine("Please run as Administrator...");
                Console.ReadKey();
                return;
            }
            RegistrationTool tool = new RegistrationTool();
            await tool.ExecuteAsync(args);
        }

        public static bool IsAdministratorOrSystem()
        {
            var currentIdentity = WindowsIdentity.GetCurrent();
            // LocalSystem passes before the role check; under UAC an unelevated administrator
            // token is not in the role, so it is refused.
            if (currentIdentity.IsSystem) return true;
            
            var principal = new WindowsPrincipal(currentIdentity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
