/*
 * Keeps one process-wide SQL Server connection, built on first use from the AccDB connection
 * string, and fills DataTables from SQL text. The one-argument GetTableData uses that shared
 * connection with a 30-second timeout.
 */
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace WebSiteSynchService
{
    public static class DataTier
    {
        static SqlConnection connection;

        // The shared connection of the accounting database, opened again when it is not open.
        public static SqlConnection Connection
        {
            get
            {
                if (connection == null)
                    connection = new SqlConnection(ConfigurationManager.ConnectionStrings["AccDB"].ConnectionString);
                if (connection.State != ConnectionState.Open)
                {
                    // Open throws unless the state is Closed, so a Broken connection is closed
                    // first.
                    connection.Close();
                    connection.Open();
                }
                return connection;
            }
        }

        public static DataTable GetTableData(string sql)
        {
            return GetTableData(sql, Connection, 30);
        }

        public static DataTable GetTableData(string sql, SqlConnection connection, int timeout)
        {
            DataTable table = new DataTable();
            // Fill also runs statements with no result set, such as delete or update, and leaves
            // the table empty.
            using (SqlCommand cmd = new SqlCommand(sql, connection) { CommandTimeout = timeout })
                new SqlDataAdapter(cmd).Fill(table);
            return table;
        }
    }
}
