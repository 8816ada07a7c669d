/*
 * The entry point chooses how the scheduler runs. With "/interactive" as the first argument it
 * runs in the console until Enter is pressed; otherwise it hands a MobileScheduler to the service
 * controller. Both paths write a start entry through Logger and log any exception that escapes.
 */
using System;
using System.Linq;
using System.ServiceProcess;

using ABSM_VerDataCon.Common;

namespace IntMobileScheduler
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // The comparison is ordinal and case-sensitive, and only the first argument is
            // checked; any other first argument selects service mode.
            if (args != null && args.Any() && string.Equals(args.First(), "/interactive"))
            {
                // tryb interactive
                StartAsConsoleApp();
            }
            else
            {
                // tryb deamon
                StartAsService();
            }      
        }

        private static void StartAsConsoleApp()
        {
            Logger logger = null;
            
            try
            {
                Console.WriteLine("Start");
                logger = new Logger("MobileScheduler", "Application");
                logger.AddInformation("Start");

                var service = new MobileScheduler();

                Console.WriteLine("Starting...");
                service.SimpleStart();
                Console.WriteLine("Started...");
                Console.WriteLine("Press enter to stop.");
                // The jobs keep running on timer threads while this call blocks. After Enter,
                // SimpleStop waits for any busy jobs.
                Console.ReadLine();
                Console.WriteLine("Stopping...");
                service.SimpleStop();
                Console.WriteLine("stopped.");
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                if (logger != null)
                {
                    logger.AddError(ex.ToString());
                }
            }
        }

        private static void StartAsService()
        {
            Logger logger = null;

            try
            {
                logger = new Logger("MobileScheduler", "Application");
                logger.AddInformation("Start");

                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] 
            { 
                new MobileScheduler() 
            };
                ServiceBase.Run(ServicesToRun);
            }
            catch (Exception ex)
            {
                // The console is used only when the logger itself could not be created.
                if (logger != null)
                {
                    logger.AddError(ex.ToString());
                }
                else 
                {
                    Console.WriteLine(ex.ToString());
                }
                
            }
        }
    }
}
