/*
 * Switches Service Broker on or off for the POPSR database and starts or stops the SqlDependency
 * listener that query notifications need, all as static helpers over a connection string.
 */
namespace DatabaseHelper.Helper
{
    public class SqlServiceBroker
    {
        static bool isStarted = false;

        public static void SetStatus(Database db, bool enable)
        {
            string isPosBrokerEnable = db.SelectOneValue("SELECT is_broker_enabled FROM sys.databases WHERE name = 'POPSR' ");

            // The bit comes back as "True" or "False", and an empty result makes bool.Parse throw.
            // Returning when the state already matches means the ALTER runs only on a real change.
            if (bool.Parse(isPosBrokerEnable) & enable)
                return;

            if (!bool.Parse(isPosBrokerEnable) && !enable)
                return;

            // WITH ROLLBACK IMMEDIATE rolls back other sessions' open transactions so the ALTER
            // does not wait on them.
            string cmdText = string.Format("ALTER DATABASE POPSR SET {0} WITH ROLLBACK IMMEDIATE", (enable ? "ENABLE_BROKER" : "DISABLE_BROKER"));                     
                
            using (System.Data.SqlClient.SqlConnection con = new System.Data.SqlClient.SqlConnection(db.ConnectionString))
            {
                con.Open();
                using (var cmd = new System.Data.SqlClient.SqlCommand(cmdText, con))
                {
                    cmd.ExecuteNonQuery();
                }
            }

        }

        public static void StartSqlDepandency(string conStr, string queue = null)
        {
            if(isStarted)
                StopSqlDepandency(conStr, queue);

            System.Data.SqlClient.SqlDependency.Start(conStr, queue);
        }

        public static void StopSqlDepandency(string conStr, string queue = null)
        {
            System.Data.SqlClient.SqlDependency.Stop(conStr, queue);
        }
    }
}
