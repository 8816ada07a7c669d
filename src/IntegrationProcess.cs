/*
 * Manages the seven scheduled jobs for one server with a central and a mobile database.
 * InitProccess reads seven semicolon-separated intervals stored under the unique id and checks
 * that both databases can be opened. It then calls InitTimers, which builds one IntegrationAction
 * per job, with its handler and connection string, into _htActions. StartProcess arms all of the
 * actions; StopProcess, which may need several calls, disarms the idle ones and returns true only
 * when all of them were idle in the same call. Each handler fetches its SQL text from
 * Actions.GetAction and runs it with a four-hour command timeout.
 */
using System;

using System.Collections.Generic;

using System.Diagnostics;
using System.Timers;

using System.Data.SqlClient;

using Microsoft.Win32;

using ABSM_RegConnector;
using ABSM_VerDataCon;
using ABSM_IntAction;

namespace IntMobileScheduler
{
    class IntegrationProcess : IDisposable
    {
        /// <summary>
        /// This is the key under which RegDataBaseManager holds this process's timing settings.
        /// </summary>
        string _uniqueId;

        string _serverName;
        string _centralBase;
        string _mobileBase;

        /// <summary>
        /// Set once a StopProcess call finds every action idle; later calls then return true at
        /// once.
        /// </summary>
        bool _processStoped = false;

        /// <summary>
        /// Keyed by job name. Dictionary.Add throws on a duplicate key, so InitTimers can fill one
        /// instance only once.
        /// </summary>
        Dictionary<string, IntegrationAction> _htActions;

        /// <summary>
        /// All intervals are in minutes except the archivization value, which is in days and is
        /// converted in InitTimers.
        /// </summary>
        double _intervalGainingInfoCentralBase;
        double _intervalImportToMobile;
        double _intervalExportFromMobile;
        double _intervalImportToCentralFromTmpTables;
        double _intervalArchivizationInDays;
        double _intervalGenerateReports;
        double _intervalUserCustomerReplacement;

        internal string ServerName
        {
            get { return _serverName; }
            set { _serverName = value; }
        }

        internal string CentralBase
        {
            get { return _centralBase; }
            set { _centralBase = value; }
        }

        internal string MobileBase
        {
            get { return _mobileBase; }
            set { _mobileBase = value; }
        }

        internal IntegrationProcess(string uniqueId, string serverName, string centralBase, string mobileBase)
        {
            _uniqueId = uniqueId;

            _serverName = serverName;
            _centralBase = centralBase;
            _mobileBase = mobileBase;
        }

        /// <summary>
        /// Returns false, after logging, when the settings are missing or malformed or a database
        /// cannot be reached. A true result means the actions exist but have not been started.
        /// </summary>
        internal bool InitProccess()
        {
            string sIntervals = RegDataBaseManager.GetDataBaseSetting(_uniqueId);

            // The setting must split into exactly seven fields in this order: central info, import
            // to mobile, export from mobile, import to central from temporary tables,
            // archivization days, reports, replacement. For example, "5;10;10;15;1;60;30" passes,
            // while "5;10" fails with 2 fields.
            string[] sIntervalsArr = sIntervals.Split(';');
            if (sIntervals == string.Empty || sIntervalsArr.Length != 7)
            {
                EventLog.WriteEntry("MobileScheduler", String.Format("No timing settings for process: Server - {0}, Central database - {1}, Mobile database - {2}", _serverName, _centralBase, _mobileBase), EventLogEntryType.Error);                
                return false;
            }

            try
            {
                _intervalGainingInfoCentralBase = Convert.ToDouble(sIntervalsArr[0]);
                _intervalImportToMobile = Convert.ToDouble(sIntervalsArr[1]);
                _intervalExportFromMobile = Convert.ToDouble(sIntervalsArr[2]);
                _intervalImportToCentralFromTmpTables = Convert.ToDouble(sIntervalsArr[3]);
                _intervalArchivizationInDays = Convert.ToDouble(sIntervalsArr[4]);
                _intervalGenerateReports = Convert.ToDouble(sIntervalsArr[5]);
                _intervalUserCustomerReplacement = Convert.ToDouble(sIntervalsArr[6]);
            }
            catch
            {
                EventLog.WriteEntry("MobileScheduler", String.Format("Wrong timing settings for process: Server - {0}, Central database - {1}, Mobile database - {2}", _serverName, _centralBase, _mobileBase), EventLogEntryType.Error);                                
                return false;
            }


            if (!InitConnections())
            {
                EventLog.WriteEntry("MobileScheduler", String.Format("No connection to one of databases. Details: Server - {0}, Central database - {1}, Mobile database - {2}", _serverName, _centralBase, _mobileBase), EventLogEntryType.Error);                
                return false;
            }

            InitTimers();

            return true;
        }


        /// <summary>
        /// Opens and at once closes a connection to each database only to prove it can be reached.
        /// The central database is tried first, and a failure there skips the mobile check. Logins
        /// and passwords are decrypted from the "Data" registry entries by
        /// VerDataCon.GetUnCryptData.
        /// </summary>
        bool InitConnections()
        {
            RegData rDataC = new RegData("Data");

            try
            {
                SqlConnection conn = new SqlConnection(GetStringConnection(_serverName, _centralBase, VerDataCon.GetUnCryptData(rDataC.GetKeyLogC(), rDataC.GetKey(), rDataC.GetKeySec()),
                                                                                                      VerDataCon.GetUnCryptData(rDataC.GetKeyLogCp(), rDataC.GetKey(), rDataC.GetKeySec())));
                conn.Open();
                conn.Close();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("MobileScheduler", String.Format("No connection to central database. Details: Server - {0}, Central database - {1}, Mobile database - {2}. {3}",
                   _serverName, _centralBase, _mobileBase, ex.Message), EventLogEntryType.Error);                
                return false;
            }

            try
            {
                SqlConnection conn = new SqlConnection(GetStringConnection(_serverName, _mobileBase, VerDataCon.GetUnCryptData(rDataC.GetKeyLogM(), rDataC.GetKey(), rDataC.GetKeySec()),
                                                                                                      VerDataCon.GetUnCryptData(rDataC.GetKeyLogMp(), rDataC.GetKey(), rDataC.GetKeySec())));
                conn.Open();
                conn.Close();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry("MobileScheduler", String.Format("No connection to mobile database. Details: Server - {0}, Central database - {1}, Mobile database - {2}. {3}",
                                         _serverName, _centralBase, _mobileBase, ex.Message), EventLogEntryType.Error);                
                return false;
            }

            return true;
        }

        /// <summary>
        /// The registry value KeyServiceLogingType chooses the login mode. With 2, which is also
        /// the default when the value is absent, the string uses the given SQL login and password.
        /// Any other value ignores them and uses Windows integrated security with a 20-second
        /// connect timeout.
        /// </summary>
        string GetStringConnection(string server, string database, string login, string password)
        {
            RegistryKey regConKey = RegConnection.OpenRegistry("Data", false, false);

            try
            {
                // The cast throws InvalidCastException if the registry value is stored as
                // something other than a 32-bit integer.
                int regConData = (int)regConKey.GetValue("KeyServiceLogingType", 2);

                if (regConData == 2)
                {
                    return string.Format(
                            "Server={0};Database={1};User ID={2};Password={3};" +
                            "Trusted_Connection=False;Application Name={4}",
                            server,
                            database,
                            login,
                            password,
                            "WAPRO Mobile Usługa integracyjna"
                        );
                }
                else
                {
                    return String.Format("Data Source={0};Initial Catalog={1};Integrated Security=SSPI;" +
                                          "Application Name={2};Connection Timeout=20", server, database, "WAPRO Mobile Usługa integracyjna");
                }
            }
            finally
            {
                // OpenRegistry throws RegConnectionEx for a missing key instead of returning null.
                if(regConKey != null) regConKey.Dispose();
            }
        }

        /// <summary>
        /// The action that gathers the central base's information gets the central connection
        /// string; the other six get the mobile one.
        /// </summary>
        void InitTimers()
        {
            // Both connection strings are built once and shared, but each action holds its own
            // SqlConnection created by InitConnection. Only GainingInfoCentralBase uses the
            // central string.
            if (_htActions == null) _htActions = new Dictionary<string, IntegrationAction>();

            RegData rDataC = new RegData("Data");

            string sConnectionStringM = GetStringConnection(_serverName, _mobileBase,
                                                            VerDataCon.GetUnCryptData(rDataC.GetKeyLogM(), rDataC.GetKey(), rDataC.GetKeySec()),
                                                            VerDataCon.GetUnCryptData(rDataC.GetKeyLogMp(), rDataC.GetKey(), rDataC.GetKeySec()));

            string sConnectionStringC = GetStringConnection(_serverName, _centralBase, VerDataCon.GetUnCryptData(rDataC.GetKeyLogC(), rDataC.GetKey(), rDataC.GetKeySec()),
                                                                                       VerDataCon.GetUnCryptData(rDataC.GetKeyLogCp(), rDataC.GetKey(), rDataC.GetKeySec()));

            IntegrationAction intAction = new IntegrationAction(_intervalGainingInfoCentralBase);
            intAction.Action += new IntegrationAction.ActionEventHandler(GainingInfoCentralBase_Action);
            intAction.InitConnection(sConnectionStringC);            
            _htActions.Add("GainingInfoCentralBase", intAction);
            
            intAction = new IntegrationAction(_intervalExportFromMobile);
            intAction.Action += new IntegrationAction.ActionEventHandler(ExportFromMobile_Action);
            intAction.InitConnection(sConnectionStringM);
            _htActions.Add("ExportFromMobile", intAction);

            intAction = new IntegrationAction(_intervalImportToMobile);
            intAction.Action += new IntegrationAction.ActionEventHandler(ImportToMobile_Action);
            intAction.InitConnection(sConnectionStringM);            
            _htActions.Add("ImportToMobile", intAction);
            
            intAction = new IntegrationAction(_intervalImportToCentralFromTmpTables);
            intAction.Action += new IntegrationAction.ActionEventHandler(ImportToCentralFromTmpTables_Action);
            intAction.InitConnection(sConnectionStringM);
            _htActions.Add("ImportToCentralFromTmpTables", intAction);

            // Converts days to the minutes IntegrationAction expects: 1 day gives 1 * 24 * 60 =
            // 1440 minutes, which the action turns into 86400000 ms.
            intAction = new IntegrationAction(_intervalArchivizationInDays * 24 * 60); //_intervalArchivizationInDays dni
            intAction.Action += new IntegrationAction.ActionEventHandler(Archivization_Action);
            intAction.InitConnection(sConnectionStringM);           
            _htActions.Add("archivization", intAction);

            intAction = new IntegrationAction(_intervalGenerateReports);
            intAction.Action += new IntegrationAction.ActionEventHandler(GenerateReports_Action);
            intAction.InitConnection(sConnectionStringM);          
            _htActions.Add("generateReports", intAction);

            intAction = new IntegrationAction(_intervalUserCustomerReplacement);
            intAction.Action += new IntegrationAction.ActionEventHandler(Replacement_Action);
            intAction.InitConnection(sConnectionStringM);
            _htActions.Add("UserCustomerReplacement", intAction);
        }

        /// <summary>
        /// Requires a successful InitProccess, since _htActions is filled there. Each job first
        /// runs one full interval after this call, not immediately.
        /// </summary>
        internal void StartProcess()
        {
            foreach (IntegrationAction intAction in _htActions.Values)
            {
                intAction.ActionStart();
            }
        }

        /// <summary>
        /// Returns true at once when there are no actions or an earlier call has already finished.
        /// Otherwise idle actions are stopped on every call and busy ones are left running, so the
        /// caller must repeat the call until it returns true.
        /// </summary>
        internal bool StopProcess()
        {
            if (_htActions == null || _htActions.Values.Count == 0)
            {
                return true;
            }

            if (_processStoped) return true;
            
            int cnt = 0;

            foreach (IntegrationAction intAction in _htActions.Values)
            {
                if (!intAction.Working)
                {
                    intAction.ActionStop();
                    cnt++;
                }
            }

            // For example, with 7 actions of which 6 are idle, cnt is 6, so the result is false
            // and the manager tries again later.
            _processStoped = (cnt == _htActions.Count);

            if (_processStoped) EventLog.WriteEntry("MobileScheduler", String.Format("Integration process stopped. Details: Server - {0}, Central database - {1}, Mobile database - {2}",
                                                                                     this.ServerName, this.CentralBase, this.MobileBase), EventLogEntryType.Information);    
            return _processStoped;
        }

        /// <summary>
        /// Handlers run on the timer thread inside IntegrationAction's try block, so any exception
        /// here is logged there. The timeout is 4 * 3600 = 14400 seconds. Only this job also logs
        /// its SQL text after success.
        /// </summary>
        void Archivization_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.Archiwizacja);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
            EventLog.WriteEntry("MobileScheduler", String.Format("Proces archiwizacji : Server - {0}, Central database - {1}, Mobile database - {2}, zapytanie {3}",
                                                                                            _serverName, _centralBase, _mobileBase, sAction), EventLogEntryType.Information);

        }

        /// <summary>
        /// Runs the report-generation SQL on the mobile connection in the same way as the
        /// archivization job, without logging on success.
        /// </summary>
        void GenerateReports_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.GenerujRaporty);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the import from temporary tables into the central database; it still executes on
        /// the mobile connection it was given.
        /// </summary>
        void ImportToCentralFromTmpTables_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.ImportDanychDoCentralnejBazyZTabelTymczasowych);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the import into the mobile database over the mobile connection.
        /// </summary>
        void ImportToMobile_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.ImportDoBazyMobilnej);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the export from the mobile database over the mobile connection.
        /// </summary>
        void ExportFromMobile_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.ExportZBazyMobilnej);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

        /// <summary>
        /// This is the only job that receives the central connection.
        /// </summary>
        void GainingInfoCentralBase_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.CentralEnviromentGeneration);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

       
        /// <summary>
        /// Runs the assignment of goods to representatives over the mobile connection.
        /// </summary>
        void Replacement_Action(SqlConnection con, IntegrationAction action)
        {
            string sAction = Actions.GetAction(Actions.ActionType.PrzydzielenieTowarówDoPrzedstawicieli);
            SqlCommand com = new SqlCommand(sAction, con);
            com.CommandTimeout = 4 * 3600; //maksymalny czas na wykonanie komendy - 4 godziny
            com.ExecuteNonQuery();
        }

        public void Dispose()
        {
        }
    }
}
