// Stand-in for the maker's MirolorFramework (published nowhere): the base of the business layers.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using MirolorFramework.CommonClasses;
using MirolorFramework.IDatabase;

namespace MirolorFramework.BLBase
{
    public abstract class BusinessLayerBase
    {
        private IMirolorDatabase db;

        protected BusinessLayerBase(LsSession session)
            : this(session, null)
        {
        }

        protected BusinessLayerBase(LsSession session, IMirolorDatabase db)
        {
            LsSession = session;
            this.db = db;
        }

        protected LsSession LsSession { get; private set; }

        /// <summary>The database handed in, else one made from the setting MIROLOR_DB when first used.</summary>
        protected IMirolorDatabase Db
        {
            get { return db ?? (db = new MirolorDatabase()); }
        }

        /// <summary>
        /// Runs the database function named after T with the parameters in the order given, and makes one T
        /// per row from the columns of the same name as its properties.
        /// </summary>
        protected T[] GetCustomEntities<T>(params CreaParameter[] parameters) where T : new()
        {
            string sql = string.Format("select * from {0}({1})", typeof(T).Name, string.Join(", ", parameters.Select(p => "@" + p.Name.TrimStart('@'))));
            PropertyInfo[] ozellikler = typeof(T).GetProperties();
            var list = new List<T>();

            DbDataReader reader = Db.GetDataReader(sql, parameters);
            try
            {
                while (reader.Read())
                {
                    T obj = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo ozellik = ozellikler.FirstOrDefault(o => string.Equals(o.Name, reader.GetName(i), StringComparison.OrdinalIgnoreCase));
                        if (ozellik != null && !reader.IsDBNull(i))
                            ozellik.SetValue(obj, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(ozellik.PropertyType) ?? ozellik.PropertyType, CultureInfo.InvariantCulture));
                    }
                    list.Add(obj);
                }
            }
            finally
            {
                reader.Close();
                Db.CloseConnection();
            }
            return list.ToArray();
        }

        /// <summary>The exception that the caller shows: its Message is mesaj, with ex inside.</summary>
        protected Exception CreateException(Exception ex, EHataTipi tip, string mesaj, bool kaydet)
        {
            return new Exception(mesaj, ex);
        }
    }
}
