/*
 * Hands one service instance to the Windows service control manager.
 */
using System.ServiceProcess;

namespace PohodaConnectorService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new PohodaConnectorService());
        }
    }
}
