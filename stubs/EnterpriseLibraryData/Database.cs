// Stand-in for Enterprise Library's Data block, which no package registry serves here: only the
// two members that the site calls. It opens the named connection string through its
// DbProviderFactories provider and runs a stored procedure with the values as parameters. What the
// bool of CreateDatabase is for, its callers don't show: it is taken and not used.
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string name, bool unused)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[name];
            return new Database(DbProviderFactories.GetFactory(settings.ProviderName), settings.ConnectionString);
        }
    }

    public class Database
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        internal Database(DbProviderFactory factory, string connectionString)
        {
            this.factory = factory;
            this.connectionString = connectionString;
        }

        /// <summary>
        /// Runs CALL procedure(@p0, ...) and returns one table per result set.
        /// </summary>
        public DataSet ExecuteDataSet(string storedProcedureName, params object[] parameterValues)
        {
            using (DbConnection connection = factory.CreateConnection())
            using (DbCommand command = connection.CreateCommand())
            {
                connection.ConnectionString = connectionString;
                command.CommandText = "CALL " + storedProcedureName + "(" + string.Join(", ", parameterValues.Select((v, i) => "@p" + i)) + ")";
                for (int i = 0; i < parameterValues.Length; i++)
                {
                    DbParameter parameter = command.CreateParameter();
                    parameter.ParameterName = "@p" + i;
                    parameter.Value = parameterValues[i];
                    command.Parameters.Add(parameter);
                }
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet dataSet = new DataSet();
                adapter.Fill(dataSet);
                return dataSet;
            }
        }
    }
}
