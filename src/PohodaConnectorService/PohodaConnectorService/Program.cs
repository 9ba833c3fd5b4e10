using System.ServiceProcess;

namespace PohodaConnectorService
{
    static class Program
    {
        static void Main()
        {
            System.ServiceProcess.ServiceBase.Run(new PohodaConnectorService());
        }
    }
}
