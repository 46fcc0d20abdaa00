/*
 * Runs SQL through the ADO.NET provider registered under the given invariant name, and GetFactory
 * throws if there is none. Fill opens and closes the connection itself and adds one DataTable per
 * result set, so a batch of two SELECTs gives two tables.
 */
using System.Data;
using System.Data.Common;

namespace CnSharp.Data
{
    public class DbHelper
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        public DbHelper(string providerName, string connectionString)
        {
            factory = DbProviderFactories.GetFactory(providerName);
            this.connectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string sql)
        {
            using (var connection = factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                var adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = connection.CreateCommand();
                adapter.SelectCommand.CommandText = sql;
                var dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
        }
    }
}
