/*
 * A Windows service shell that hands its whole lifecycle to IntegrationProcessManager. OnStart
 * builds the manager and stops the service when the registry lists no databases or no process
 * initialises; otherwise it starts the process threads. OnStop asks the manager to stop and
 * reports exit code 1 when jobs are still busy. SimpleStart and SimpleStop let a console host
 * drive the same code without the service controller.
 */
using System;
using System.ServiceProcess;
using System.Diagnostics;
using System.Configuration.Install;

using ABSM_RegConnector;


using System.ComponentModel;


namespace IntMobileScheduler
{
    class MobileScheduler : ServiceBase
    {        
        IntegrationProcessManager _intProcessManager;

        private System.ComponentModel.IContainer components = null;

        internal MobileScheduler()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }       

        /// <summary>
        /// Passes null arguments, which OnStart never reads.
        /// </summary>
        public void SimpleStart()
        {
            this.OnStart(null);
        }

        public void SimpleStop()
        {
            this.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                _intProcessManager = new IntegrationProcessManager();
                if (!_intProcessManager.InitRegConnection())
                {
                    EventLog.WriteEntry("MobileScheduler", "Proces integracji nie został zdefiniowany. Usługa zostanie zatrzymana!", EventLogEntryType.Warning);
                    // Asks the service to stop; the return keeps the remaining steps from running
                    // on a manager with no databases.
                    Stop();
                    return;
                }

                if (!_intProcessManager.CreateIntegration()) 
                {
                    EventLog.WriteEntry("MobileScheduler", "No defined integration process. Service stopped!", EventLogEntryType.Warning);
                    Stop();
                    return;
                }

                _intProcessManager.Start();
                GC.KeepAlive(_intProcessManager);
            }
            catch (Exception ex)
            {                
                Console.WriteLine(ex.ToString());
            }
        }

        protected override void OnStop()
        {
            try
            {
                if (_intProcessManager != null)
                {
                    // This call can block for about 50 seconds while the manager waits for busy
                    // jobs.
                    if (!_intProcessManager.Stop()) 
                    {                        
                        EventLog.WriteEntry("MobileScheduler", "Ostrzeżenie podczas próby zamknięcia usługi. Usługa jest zajęta prowadzonymi procesami...", EventLogEntryType.Warning);
                        // A non-zero exit code tells the service controller that the stop was not
                        // clean.
                        ExitCode = 1;
                    }
                }
            }
            catch (Exception ex)
            {                
                Console.WriteLine(ex.ToString());
            }
            
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ServiceName = "MobileScheduler";
        }

    }
}
