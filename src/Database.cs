/*
 * Static helpers that run SQL against MainForm.ConnectionString, each call opening and disposing
 * its own connection. ExecuteQuery fills and returns a DataTable, while ExecuteNonQuery attaches
 * optional parameters and returns the affected row count.
 */
using Npgsql;
using System.Data;

namespace ZhkhApp
{
    public static class DatabaseHelper
    {
        public static DataTable ExecuteQuery(string query)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
            {
                conn.Open();
                using (NpgsqlDataAdapter da = new NpgsqlDataAdapter(query, conn))
                {
                    DataTable dt = new DataTable();
                    da.Fill(dt);
                    return dt;
                }
            }
        }

        public static int ExecuteNonQuery(string query, NpgsqlParameter[] parameters = null)
        {
            using (NpgsqlConnection conn = new NpgsqlConnection(MainForm.ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand cmd = new NpgsqlCommand(query, conn))
                {
                    if (parameters != null)
                        cmd.Parameters.AddRange(parameters);
                    // The count comes from the server, e.g. 0 when an UPDATE or DELETE matches no
                    // row.
                    return cmd.ExecuteNonQuery();
                }
            }
        }
    }
}
