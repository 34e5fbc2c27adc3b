/*
 * Watches one table through SqlDependency query notifications and raises TableChanged for each
 * change. Begin sets _running and registers a notification. Each notification fires only once, so
 * table_OnChange unsubscribes, raises the event and registers again. An Error notification or a
 * failed registration starts a one-shot ten-second timer whose handler restarts the listener,
 * clears errorOccurred, raises SqlReset and registers again, retrying every ten seconds until it
 * succeeds. End and Dispose clear _running, which stops re-registration at the next notification
 * or timer tick.
 */
using System;
using System.Linq;
using System.Timers;

namespace DatabaseHelper.Helper
{
    public class TableChangeDetector : IDisposable
    {
        public class TableChangedArgs
        {
            public TableChangedArgs(System.Data.SqlClient.SqlNotificationInfo sqlChangeType, string tableName)
            {
                SqlChangeType = sqlChangeType;
                TableName = tableName;
            }
            public System.Data.SqlClient.SqlNotificationInfo SqlChangeType { get; private set; }
            public string TableName { get; private set; }
        }

        public event Action<TableChangedArgs> TableChanged;
        public event Action SqlReset;

        System.Data.SqlClient.SqlDependency _dependency = null;
        Database _database;
        string _table = string.Empty;
        string _brokerServiceName;
        System.Timers.Timer _resetTimer;
        /// <summary>
        /// Written and read from both the notification thread and the timer thread.
        /// </summary>
        volatile bool errorOccurred = false;
        bool _running = false;

        public TableChangeDetector(Database db, string table)
        {
            _database = db;
            _table = table;
            // With AutoReset false, each Start produces a single Elapsed on a thread-pool thread
            // after ten seconds.
            _resetTimer = new System.Timers.Timer() { Interval = 10000, AutoReset = false };
            _resetTimer.Elapsed += _resetTimer_Elapsed;
        }

        public TableChangeDetector(string serverIP, string dbName, string userID, string password, string table):
            this(new Database(serverIP, dbName, userID, password), table)
        {

        }

        public TableChangeDetector(string brokerServiceName, string serverIP, string dbName, string userID, string password, string table):
            this(serverIP, dbName, userID, password, table)
        {
            // Sent as "Service=" options to SqlDependency so that notifications go to that broker
            // service; when null, the default is used.
            _brokerServiceName = brokerServiceName;
        }


        void _resetTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (_running)
            {
                try
                {
                    SqlServiceBroker.StartSqlDepandency(_database.ConnectionString);
                    errorOccurred = false;
                    if (SqlReset != null)
                        SqlReset();
                    ListenTable();
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.ToString());
                    _resetTimer.Start();
                }
            }
        }

        public void Begin()
        {
            _running = true;
            ListenTable();
        }

        void ListenTable()
        {
            string table = _table ?? "";
            // Takes the column at ordinal position 1 as the column to watch, doubling quotes in
            // the table name. If the table is not found, the empty result builds an invalid
            // SELECT, and a failure of this lookup itself propagates to the caller.
            string primaryColumn = _database.SelectOneValue(string.Format("select COLUMN_NAME from INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = '{0}' AND ORDINAL_POSITION=1", table.Replace("'", "''")));
            // Query notifications need named columns and a two-part table name, hence the explicit
            // column and dbo prefix. Closing brackets are doubled, so a table a]b becomes [a]]b].
            using (System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand(string.Format("SELECT [{0}] from dbo.[{1}]", primaryColumn.Replace("]", "]]"), table.Replace("]", "]]"))))
            {
                cmd.CommandTimeout = 10000;
                // The dependency must be attached before the command runs; a timeout of 0 leaves
                // the server's default.
                _dependency = new System.Data.SqlClient.SqlDependency(cmd, (_brokerServiceName == null ? null : "Service=" + _brokerServiceName), 0);
                _dependency.OnChange += table_OnChange;
                try
                {
                    _database.ExecuteQuery(cmd);
                }
                catch (Exception ee)
                {
                    Console.WriteLine(cmd.CommandText);
                    Console.WriteLine(ee.ToString());
                    _resetTimer.Start();
                }
            }
        }

        void table_OnChange(object sender, System.Data.SqlClient.SqlNotificationEventArgs e)
        {
            _dependency.OnChange -= table_OnChange;
            // Only the first Error since the last reset schedules a restart and goes unreported. A
            // later Error while the flag is still set reaches TableChanged like a change.
            if (!errorOccurred && e.Info == System.Data.SqlClient.SqlNotificationInfo.Error)
            {
                errorOccurred = true;
                _resetTimer.Start();
                return;
            }

            if (_running)
            {
                if (TableChanged != null)
                    TableChanged(new TableChangedArgs(e.Info, _table));
                try
                {
                    ListenTable();
                }
                catch (Exception ee)
                {
                    Console.WriteLine(ee.ToString());
                    _resetTimer.Start();
                }
            }
        }

        public void End()
        {
            _running = false;
        }

        public void Dispose()
        {
            if(_resetTimer != null)
                _resetTimer.Stop();
            _running = false;
        }
    }
}
