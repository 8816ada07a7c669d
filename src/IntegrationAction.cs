/*
 * Runs one scheduled database job on a timer. Each time the timer elapses, it opens the stored SQL
 * connection if it is closed, sends "set dateformat ymd", raises the Action event with that
 * connection and itself, and closes the connection again. InitConnection must be called before the
 * first tick, and ActionStart arms the timer; ActionStop and Dispose disarm it. The _working flag,
 * exposed as Working, marks a run in progress so that overlapping ticks are skipped and stop
 * requests can wait.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Timers;

namespace IntMobileScheduler
{
    class IntegrationAction : IDisposable
    {
        /// <summary>
        /// Handlers receive a connection that is already open and set to year-month-day date
        /// parsing, together with the action that raised them.
        /// </summary>
        internal delegate void ActionEventHandler(SqlConnection conn, IntegrationAction actionInfo);

        internal event ActionEventHandler Action;

        System.Timers.Timer _timer;
        double _interval;
        bool _working;

        SqlConnection _connection;

        /// <summary>
        /// The interval is in minutes. The timer is created disabled, so nothing runs until
        /// ActionStart.
        /// </summary>
        internal IntegrationAction(double interval)
        {
            _interval = interval;
            _working = false;

            InitTimer();
        }

        void InitTimer()
        {
            _timer = new System.Timers.Timer();
            _timer.Enabled = false;
            // Converts minutes to milliseconds: an interval of 5 gives 5 * 60 * 1000 = 300000 ms.
            _timer.Interval = _interval * 60 * 1000; //60 sekund * 1000 (milisec)
            _timer.Elapsed += new ElapsedEventHandler(_timer_Elapsed);
            GC.KeepAlive(_timer);
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, so a long run can overlap
        /// the next tick; the check under the lock makes that later tick return at once.
        /// </summary>
        void _timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (this)
            {
                if (_working)
                {
                    return;
                }

                _working = true;
            }

            if (Action != null)
            {
                // Failures in opening, the date-format command or the handler are written to the
                // application event log under MobileScheduler and do not reach the timer, so it
                // keeps ticking.
                try
                {
                    // The connection is opened only when closed; the finally block closes it
                    // again, so each run starts from a fresh open.
                    if (_connection.State == ConnectionState.Closed) _connection.Open();

                    // The session setting applies to the same connection the handler then uses, so
                    // date literals in its commands parse as year-month-day.
                    SqlCommand com = new SqlCommand("set dateformat ymd", _connection);
                    com.ExecuteNonQuery();

                    Action(_connection, this);
                }
                catch (Exception exc)
                {                    
                    EventLog.WriteEntry("MobileScheduler", String.Format("Error during integration process execution.Details: {0}", exc.Message + " " + (exc.InnerException != null ? exc.InnerException.Message : string.Empty)), EventLogEntryType.Error);                    
                }
                finally
                {
                    // Clearing the flag before closing lets ActionStop and StopProcess see this
                    // action as idle again.
                    _working = false;

                    CloseConnection();
                }
            }
        }


        /// <summary>
        /// Disabling and then enabling restarts the countdown from zero. An ArgumentException
        /// raised on enabling is logged as an over-long interval, any other failure is logged with
        /// its message, and neither is rethrown.
        /// </summary>
        internal void ActionStart()
        {
            if (_timer.Enabled) _timer.Enabled = false;

            try
            {
                _timer.Enabled = true;
            }            
            catch (ArgumentException)
            {   
                EventLog.WriteEntry("MobileScheduler", String.Format("Interval is too long: {0}", _timer.Interval.ToString()), EventLogEntryType.Error);                                
            }
            catch(Exception ex)
            {                
                EventLog.WriteEntry("MobileScheduler", String.Format("Timer enabling failed: {0}", ex.Message), EventLogEntryType.Error);                
            }
        }

        /// <summary>
        /// While a run is in progress this returns without touching the timer or the connection, so
        /// callers check Working and call again later.
        /// </summary>
        internal void ActionStop()
        {
            //timer enabled && working -> return
            //timer enabled && stopped -> close connection
            //timer disabled           -> close connection

            if (_timer.Enabled && !Working)
            {
                _timer.Enabled = false;
            }
            if (!Working) CloseConnection();
        }


        internal void InitConnection(string connString)
        {
            _connection = new SqlConnection(connString);
        }

        /// <summary>
        /// A connection that was never created or is already closed needs nothing.
        /// </summary>
        internal void CloseConnection()
        {
            if (_connection == null || _connection.State == ConnectionState.Closed)
            {
                return;
            }
            _connection.Close();
        }

        internal bool Working
        {
            get { return _working; }
        }

        /// <summary>
        /// The timer is stopped before it is disposed, and nulling it makes a second call skip the
        /// whole block.
        /// </summary>
        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Enabled = false;
                _timer.Dispose();
                _timer = null;
                _connection.Dispose();
            }
            
        }
    }
}
