/*
 * Runs SQL statements against one connection string. Each call opens a fresh SqlConnection and
 * disposes it when the call ends, so no connection state carries over between calls. ExecuteQuery
 * and SelectOneValue open the connection themselves, while the SelectQuery overloads leave opening
 * and closing to SqlDataAdapter. InitPOS and CheckPosType use parameterised commands on one POS
 * row keyed by POS_ID. The static CheckConnection tests credentials without needing an instance.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

using DatabaseHelper.Helper;

namespace DatabaseHelper
{
    public class Database
    {
        /// <summary>
        /// Read at each call, so changing it affects only later queries.
        /// </summary>
        public string ConnectionString { get; set; }
        public Database(string serverIP, string db, string username, string password)
        {
            ConnectionString = "Data Source=" + serverIP + ";Initial Catalog=" + db + ";User ID="+username+";Password="+password+";Connection Timeout=10";
        }
        public Database(string connectionStr)
        {
            ConnectionString = connectionStr;
        }

        public void InitPOS(string posID)
        {
            // The ProductVersion of the running executable, not of this library, is stored as the
            // POS version.
            string version = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).ProductVersion;
            
            SqlCommand command = new SqlCommand("UPDATE POS SET CURRENTVERSION = @version, LOCAL_IP = @localIP WHERE POS_ID = @posID");
            // Null values become empty strings so each parameter carries a value; a posID matching
            // no row updates nothing and raises no error.
            command.Parameters.AddWithValue("@version", version ?? "");
            command.Parameters.AddWithValue("@localIP", Util.GetLocalIPv4(System.Net.NetworkInformation.NetworkInterfaceType.Ethernet) ?? "");
            command.Parameters.AddWithValue("@posID", posID ?? "");
            ExecuteQuery(command);
        }
        public void ExecuteQuery(string cmd)
        {
            try
            {
                SqlCommand command = new SqlCommand();
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    command.Connection = connection;
                    command.CommandText = cmd;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public void ExecuteQuery(SqlCommand command)
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    // The caller's command is bound to a connection that closes when this method
                    // returns. Any SqlDependency attached to the command beforehand is registered
                    // when it executes here, which TableChangeDetector relies on.
                    command.Connection = connection;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public DataSet SelectQuery(string cmd)
        {
            try
            {
                DataSet dt = new DataSet();
                using (SqlConnection con = new SqlConnection(ConnectionString))
                {
                    // Fill opens the closed connection itself and closes it afterwards, so no Open
                    // call is needed here.
                    SqlDataAdapter da = new SqlDataAdapter(cmd, con);
                    da.Fill(dt);
                    return dt;
                }                
            }
            catch (Exception ae)
            {
                throw ae;
            }
        }
        public void SelectQuery(string cmd, ref DataTable dt)
        {
            try
            {
                using (SqlConnection con = new SqlConnection(ConnectionString))
                {
                    var da = new SqlDataAdapter(cmd, con);                    
                    da.Fill(dt);
                }
            }
            catch (Exception ee)
            {
                // Because dt is passed by ref, the caller's variable is set to null before the
                // error is rethrown, discarding any rows Fill had already added.
                dt = null;
                throw ee;
            }
        }
        public string SelectOneValue(string cmd)
        {
            try
            {
                SqlCommand command = new SqlCommand();
                using (SqlConnection connection = new SqlConnection(ConnectionString))
                {
                    connection.Open();
                    command.Connection = connection;
                    command.CommandText = cmd;
                    command.CommandTimeout = 300;
                    object o = command.ExecuteScalar();
                    // ExecuteScalar gives null when no row comes back and DBNull for a NULL value;
                    // both become an empty string, so callers cannot tell them apart.
                    return o == null ? "" : o.ToString();
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public static bool CheckConnection(string serverIP, string db, string username, string password)
        {
            string constr = "Data Source=" + serverIP + ";Initial Catalog=" + db + ";User ID="+username+";Password="+password+";Connection Timeout=10";
            using (SqlConnection connection = new SqlConnection(constr))
            {
                try
                {
                    connection.Open();
                    return true;
                }
                catch 
                {
                    // Any failure to open, including the ten-second connect timeout, bad
                    // credentials or an unknown database, yields false instead of an exception.
                    return false;
                }
            }
        }
        public bool CheckPosType(string posID, int[] expactedPosType)
        {
            int posType = 0;
            string posTypeValue;
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlCommand command = new SqlCommand("SELECT POSTYPE FROM POS WHERE POS_ID = @posID", connection))
            {
                command.Parameters.AddWithValue("@posID", posID ?? "");
                command.CommandTimeout = 300;
                connection.Open();
                object o = command.ExecuteScalar();
                posTypeValue = o == null ? "" : o.ToString();
            }
            // Returns true only when POSTYPE parses as an integer found in expactedPosType. For
            // example, a stored 2 with {1, 2} gives true, while a missing row, NULL or non-numeric
            // value gives false. A null array makes Contains throw.
            if (int.TryParse(posTypeValue, out posType))
            {
                if (expactedPosType.Contains(posType))
                    return true;

                return false;
            }
            return false;
        }
    }
}
