/*
 * Builds and controls one IntegrationProcess per database entry in the registry. The constructor
 * sets the registry root. InitRegConnection then loads the entry list, and CreateIntegration
 * initialises a process for each entry and prepares, but does not start, one thread per process
 * that succeeded. Start launches those threads, and Stop polls every process until all report
 * stopped or five passes have failed. Each call relies on state left by the one before it, so they
 * must come in that order.
 */
using System;
using System.Data;
using System.Diagnostics;

using System.Threading;

using System.Collections;

using ABSM_RegConnector;
using ABSM_VerDataCon;

namespace IntMobileScheduler
{
    class IntegrationProcessManager : IDisposable
    {
        /// <summary>
        /// Holds one row per configured pairing, with UniqueId, ServerName, CentralBaseName and
        /// MobileBaseName columns.
        /// </summary>
        DataTable _dtBases = null;

        ArrayList _lstIntegrationProccess = null;

        Thread[] _processThreads;
        
        /// <summary>
        /// Sets the registry root that later RegConnection and RegDataBaseManager calls resolve
        /// against.
        /// </summary>
        internal IntegrationProcessManager()
        {
            RegConnection.InitRegistryConnection("SOFTWARE\\Syvafen Business Solutions S.A.\\MobileScheduler");
        }

        /// <summary>
        /// Opening DBList serves only to check that the key exists: a RegConnectionEx means nothing
        /// is configured and the result is false. Any other exception reaches the caller.
        /// </summary>
        internal bool InitRegConnection()
        {
            try
            {
                RegConnection.OpenRegistry("DBList", false, false);
                _dtBases = RegDataBaseManager.GetDataBaseList();

                return true;
            }
            catch (RegConnectionEx)
            {
                return false;
            }
        }

        /// <summary>
        /// Rows whose process fails to initialise are logged and left out. The result is true when
        /// at least one process was accepted.
        /// </summary>
        internal bool CreateIntegration()
        {
            // Reusing and clearing the list makes a repeated call replace the processes from the
            // earlier call.
            if(_lstIntegrationProccess == null) _lstIntegrationProccess = new ArrayList();
            else _lstIntegrationProccess.Clear();

            foreach (DataRow row in _dtBases.Rows)
            {
                IntegrationProcess intProcess = new IntegrationProcess(row["UniqueId"].ToString(), row["ServerName"].ToString(), row["CentralBaseName"].ToString(), row["MobileBaseName"].ToString());
                if (intProcess.InitProccess())
                {
                    EventLog.WriteEntry("MobileScheduler", String.Format("Starting integration process. Details: Server - {0}, Central database - {1}, Mobile database - {2}", row["ServerName"].ToString(),
                                                                                                                                                                                row["CentralBaseName"].ToString(),
                                                                                                                                                                                row["MobileBaseName"].ToString()), EventLogEntryType.Information);
                    _lstIntegrationProccess.Add(intProcess);
                }
                else
                {
                    EventLog.WriteEntry("MobileScheduler", String.Format("Error during initialisation  integration process. Details: Server - {0}, Central database - {1}, Mobile database - {2}.",
                                                                                                                                                   row["ServerName"].ToString(),
                                                                                                                                                   row["CentralBaseName"].ToString(),
                                                                                                                                                   row["MobileBaseName"].ToString()), EventLogEntryType.Error);
                }
            }

            if (_lstIntegrationProccess.Count > 0)
            {
                // Threads from an earlier call are aborted before the new ones are created.
                if (_processThreads != null)
                {
                    foreach (Thread th in _processThreads)
                    {
                        th.Abort();
                    }
                }

                _processThreads = new Thread[_lstIntegrationProccess.Count];

                int cnt = 0;
                foreach (IntegrationProcess intProcess in _lstIntegrationProccess)
                {
                    // Each thread only runs StartProcess, which arms the timers and returns; the
                    // jobs themselves then run on timer threads.
                    _processThreads[cnt] = new Thread(new ThreadStart(intProcess.StartProcess));
                    cnt++;
                }
            }

            return _lstIntegrationProccess.Count > 0;
        }

        /// <summary>
        /// Each pass counts the processes whose StopProcess returns true and ends the loop when all
        /// of them do. Waits after failed passes 0 to 3 are 5, 10, 15 and 20 seconds, so a process
        /// still busy on pass 4 makes this return false after about 50 seconds.
        /// </summary>
        internal bool Stop()
        {
           
            bool bStopProcess = false;
            int iStpCnt = 0;
            int iPass = 0;

            while(!bStopProcess)
            {              
                foreach (IntegrationProcess intP in _lstIntegrationProccess)
                {
                    if (intP.StopProcess())
                    {
                        iStpCnt++;
                    }
                    else
                    {
                        EventLog.WriteEntry("MobileScheduler", String.Format("Integration process is stopping. Details: Server - {0}, Baza centralna - {1}, Baza mobilna - {2}", intP.ServerName, intP.CentralBase, intP.MobileBase), EventLogEntryType.Information);
                    }
                }
               
                bStopProcess = iStpCnt == _lstIntegrationProccess.Count;
                // The counter is reset so that each pass counts afresh; processes stopped earlier
                // keep returning true through their _processStoped flag.
                iStpCnt = 0;
                if (!bStopProcess)
                {
                    if (iPass == 4) return false;
                    Thread.Sleep(5000 * (iPass + 1));
                }
                iPass++;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when CreateIntegration never created threads.
        /// </summary>
        internal void Start()
        {
            if (_processThreads == null) return;

            foreach (Thread th in _processThreads)
            {
                th.Start();
            }
        }

        /// <summary>
        /// Both fields are dereferenced, so InitRegConnection and CreateIntegration must have
        /// filled them first.
        /// </summary>
        public void Dispose()
        {
            _dtBases.Dispose();
            _lstIntegrationProccess.Clear();
            _processThreads = null;        
        }
    }
}
