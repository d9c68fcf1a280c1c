// Stand-in for the maker's MirolorFramework (published nowhere): only what FaturaBL uses.
using System.Data;
using System.Data.Common;

namespace MirolorFramework.IDatabase
{
    /// <summary>A named value for a query; with Direction Output it is filled by a trailing SET @NAME = ... of the batch.</summary>
    public class CreaParameter
    {
        public CreaParameter(string name, object value)
        {
            Name = name;
            Value = value;
            Direction = ParameterDirection.Input;
        }

        public string Name { get; private set; }
        public object Value { get; set; }
        public ParameterDirection Direction { get; set; }
    }

    public interface IMirolorDatabase
    {
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        int ExecuteNonQuery(string sql, params CreaParameter[] parameters);
        object ExecuteScaler(string sql, params CreaParameter[] parameters);
        DbDataReader GetDataReader(string sql, params CreaParameter[] parameters);
        void CloseConnection();
    }
}
