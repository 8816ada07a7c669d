using System.Diagnostics;

namespace ABSM_VerDataCon.Common
{
    /// <summary>
    /// Writes entries to one event log under one source, registering the source when it is
    /// missing.
    /// </summary>
    public class Logger
    {
        string _source;

        public Logger(string source, string logName)
        {
            _source = source;
            if (!EventLog.SourceExists(source)) EventLog.CreateEventSource(source, logName);
        }

        public void AddInformation(string text)
        {
            EventLog.WriteEntry(_source, text, EventLogEntryType.Information);
        }

        public void AddError(string text)
        {
            EventLog.WriteEntry(_source, text, EventLogEntryType.Error);
        }
    }
}
