using System.ServiceProcess;

namespace IntegrateManagerService
{
    static class Program
    {
        /// <summary>
        /// The Main start function to be executed when the Integrate Service is started.
        /// </summary>
        static void Main(string[] args)
        {
            // Runs this single service under the Windows service control manager.
            var ServicesToRun = new ServiceBase[]
            {
                new IntegrateManagerService(),
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
