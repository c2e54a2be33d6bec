/*
 * Opens a MySQL connection from the "pos" connection string and runs SQL on a connection the
 * caller passes in, either filling a DataTable or executing a statement. The caller owns the
 * connection and closes it.
 */
using System.Configuration;
using System.Data;
using MySql.Data.MySqlClient;

namespace POSMySQL.POSControl
{
    // The back office's data layer: opens connections from Web.config and runs the pages' SQL.
    public class CDBUtil
    {
        public MySqlConnection EstablishConnection()
        {
            MySqlConnection con = new MySqlConnection(ConfigurationManager.ConnectionStrings["pos"].ConnectionString);
            // Returned already open, so List and sqlExecute can use it as it is and several calls
            // can share it.
            con.Open();
            return con;
        }
        public DataTable List(string sql, MySqlConnection con)
        {
            DataTable dt = new DataTable();
            using (MySqlDataAdapter adapter = new MySqlDataAdapter(sql, con))
            {
                // Fill leaves an already open connection open, so the caller's next call can reuse
                // it.
                adapter.Fill(dt);
            }
            return dt;
        }
        public void sqlExecute(string sql, MySqlConnection con)
        {
            using (MySqlCommand cmd = new MySqlCommand(sql, con))
            {
                cmd.ExecuteNonQuery();
            }
        }
    }
}
