// Stand-in for the maker's MirolorFramework (published nowhere): its database class, which talks to
// SQL Server in production, here handed on to PostgreSQL through Npgsql. FaturaBL's T-SQL stays as it is;
// what SQL Server does for it and PostgreSQL does not is done here.
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace MirolorFramework.IDatabase
{
    public class MirolorDatabase : IMirolorDatabase
    {
        /// <summary>The local database that stubs/postgres.sh makes.</summary>
        public const string VarsayilanBaglanti = "Host=localhost;Database=ixdetec;Username=ixdetec;Password=ixdetec;Search Path=dbo";

        // A batch that ends in "SET @NAME = expression" fills the output parameter NAME.
        private static readonly Regex CiktiAtama = new Regex(@"^(.*)\bSET\s+@(\w+)\s*=\s*(.+?)\s*;?\s*$", RegexOptions.Singleline | RegexOptions.IgnoreCase);

        private readonly string baglanti;
        private NpgsqlConnection connection;
        private NpgsqlTransaction transaction;

        public MirolorDatabase()
            : this(Environment.GetEnvironmentVariable("MIROLOR_DB") ?? VarsayilanBaglanti)
        {
        }

        public MirolorDatabase(string baglanti)
        {
            this.baglanti = baglanti;
        }

        public void BeginTransaction()
        {
            transaction = Baglan().BeginTransaction();
        }

        public void CommitTransaction()
        {
            transaction.Commit();
            transaction = null;
            connection.Close();
        }

        public void RollbackTransaction()
        {
            if (transaction == null)
                return;
            transaction.Rollback();
            transaction = null;
            connection.Close();
        }

        public int ExecuteNonQuery(string sql, params CreaParameter[] parameters)
        {
            Match atama = CiktiAtama.Match(sql);
            if (!atama.Success)
                return Komut(sql, parameters).ExecuteNonQuery();

            int sonuc = Komut(atama.Groups[1].Value, parameters).ExecuteNonQuery();
            CreaParameter cikti = parameters.First(p => p.Direction != ParameterDirection.Input && Ad(p) == atama.Groups[2].Value);
            cikti.Value = Komut("select " + atama.Groups[3].Value, parameters).ExecuteScalar();
            return sonuc;
        }

        public object ExecuteScaler(string sql, params CreaParameter[] parameters)
        {
            return Komut(sql, parameters).ExecuteScalar();
        }

        public DbDataReader GetDataReader(string sql, params CreaParameter[] parameters)
        {
            return Komut(sql, parameters).ExecuteReader();
        }

        public void CloseConnection()
        {
            if (transaction == null && connection != null)
                connection.Close();
        }

        private NpgsqlConnection Baglan()
        {
            if (connection == null)
                connection = new NpgsqlConnection(baglanti);
            if (connection.State != ConnectionState.Open)
                connection.Open();
            return connection;
        }

        private NpgsqlCommand Komut(string sql, CreaParameter[] parameters)
        {
            var komut = new NpgsqlCommand(sql, Baglan(), transaction);
            foreach (CreaParameter p in parameters.Where(p => p.Direction != ParameterDirection.Output))
            {
                var parametre = new NpgsqlParameter(Ad(p), p.Value ?? DBNull.Value);
                // Text goes untyped, so that PostgreSQL converts it to the column's type as SQL Server does.
                if (p.Value is string)
                    parametre.NpgsqlDbType = NpgsqlDbType.Unknown;
                komut.Parameters.Add(parametre);
            }
            return komut;
        }

        private static string Ad(CreaParameter p)
        {
            return p.Name.TrimStart('@');
        }
    }
}
