/*
 * Holds one SQL Server connection string and runs each query on a new connection that is opened
 * and disposed inside the call. The read methods fill a new DataSet with the query's result sets
 * and return it after the connection has closed. The write method runs a statement and returns
 * true once it finishes; any SQL error surfaces as an exception.
 */
using System.Data.SqlClient;
using System.Data;

namespace DalbeVel
{
    public class Database
    {
        private string databaseCon;

        public Database(string con)
        {
            databaseCon = con;
        }

        public DataSet GetRegistos(string strsql)
        {
            using (var ligacao = new SqlConnection(databaseCon))
            {
                using (var adapter = new SqlDataAdapter(strsql, ligacao))
                {
                    ligacao.Open();
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            }
        }

        public DataSet GetRegistos(string strsql, params SqlParameter[] parametros)
        {
            using (var ligacao = new SqlConnection(databaseCon))
            {
                using (var adapter = new SqlDataAdapter(strsql, ligacao))
                {
                    // Only an explicit null array skips this step; calling with no parameters
                    // gives an empty array, which adds nothing.
                    if (parametros != null)
                    {
                        adapter.SelectCommand.Parameters.AddRange(parametros);
                    }
                    ligacao.Open();
                    DataSet ds = new DataSet();
                    adapter.Fill(ds);
                    return ds;
                }
            }
        }

        public bool UpdateRegistos(string strsql)
        {
            using (SqlConnection ligacao = new SqlConnection(databaseCon))
            {
                using (var comando = new SqlCommand(strsql, ligacao))
                {
                    ligacao.Open();
                    comando.ExecuteNonQuery();
                    return true;
                }
            }
        }

    }
}
