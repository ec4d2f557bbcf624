/*
 * Hosts the conversion service. The static constructor runs Function.ChangeBinPath before Main
 * starts, then Main installs a last-chance exception logger and hands Service1 to the service
 * control manager.
 */
namespace IxmeRio
{
    using Community;
    using System;
    using System.ServiceProcess;

    internal static class Program
    {
        static Program()
        {
            Function.ChangeBinPath();
        }

        private static void Main()
        {
           
           AppDomain.CurrentDomain.UnhandledException +=new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
           ServiceBase[] servicesToRun = new ServiceBase[] { new Service1() };
           ServiceBase.Run(servicesToRun);
        }

        /// <summary>
        /// This handler only logs, and the runtime still ends the process afterwards. The cast
        /// throws if the thrown object is not an Exception.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exceptionObject = (Exception)e.ExceptionObject;
            Log.WriteErr(exceptionObject);
        }
    }
}
