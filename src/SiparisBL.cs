/*
 * Reads one order by id with up to three queries on the same database object. The first query
 * reads the order's date. Then, if details were asked for and the order was found, two more read
 * its receivers' loading and unloading dates and its sub-orders' terminal arrival dates. Both skip
 * cancelled rows and come back in ID order, and the details are attached to the first order read.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using MirolorFramework.CommonClasses;
using MirolorFramework.BLBase;
using MirolorFramework.IDatabase;
using Ixdetec.Server.DataClasses.Complex;
using Ixdetec.Server.DataClasses.Complex.CS.DB;

namespace Ixdetec.Server.BusinessLayer
{
    /// <summary>Reads orders (SIPARIS) with, when asked, their receivers and sub-orders that are not cancelled.</summary>
    public class SiparisBL : BusinessLayerBase
    {
        public SiparisBL(LsSession session)
            : base(session)
        {
        }

        public SIPARIS_DB[] Get_Siparisler(SiparisFilter filter)
        {
            try
            {
                CreaParameter siparisIdParam = new CreaParameter("SIPARIS_ID", filter.SIPARIS_ID);
                List<SIPARIS_DB> list = new List<SIPARIS_DB>();

                // Each reader is closed before the next query because all three queries run on the
                // one connection that Db holds.
                DbDataReader reader = Db.GetDataReader("select SIPARIS_TARIHI from SIPARIS where ID=@SIPARIS_ID" + (filter.IPTAL_DAHIL ? "" : " AND IPTAL_TARIHI IS NULL"), siparisIdParam);
                while (reader.Read())
                {
                    // A NULL order date fails this cast and ends in the wrapped exception below.
                    list.Add(new SIPARIS_DB { SIPARIS_TARIHI = (DateTime)reader["SIPARIS_TARIHI"] });
                }
                reader.Close();

                // The Count check keeps list[0] below from throwing when no order matched, for
                // example a cancelled order read without IPTAL_DAHIL.
                if (filter.DETAY_DAHIL && list.Count > 0)
                {
                    var alicilar = new List<SIPARIS_ALICI_DB>();
                    reader = Db.GetDataReader("select YUKLEME_TARIH, TAHLIYE_TARIH from SIPARIS_ALICI where SIPARIS_ID=@SIPARIS_ID AND IPTAL_TARIHI IS NULL order by ID", siparisIdParam);
                    while (reader.Read())
                    {
                        alicilar.Add(new SIPARIS_ALICI_DB
                        {
                            YUKLEME_TARIH = reader["YUKLEME_TARIH"] == DBNull.Value ? (DateTime?)null : (DateTime)reader["YUKLEME_TARIH"],
                            TAHLIYE_TARIH = reader["TAHLIYE_TARIH"] == DBNull.Value ? (DateTime?)null : (DateTime)reader["TAHLIYE_TARIH"]
                        });
                    }
                    reader.Close();

                    var altlar = new List<SIPARIS_ALT_DB>();
                    reader = Db.GetDataReader("select TERMINAL_VARIS_TARIHI from SIPARIS_ALT where SIPARIS_ID=@SIPARIS_ID AND IPTAL_TARIHI IS NULL order by ID", siparisIdParam);
                    while (reader.Read())
                    {
                        altlar.Add(new SIPARIS_ALT_DB { TERMINAL_VARIS_TARIHI = reader["TERMINAL_VARIS_TARIHI"] == DBNull.Value ? (DateTime?)null : (DateTime)reader["TERMINAL_VARIS_TARIHI"] });
                    }
                    reader.Close();

                    list[0].SiparisAlicilari = alicilar.ToArray();
                    list[0].SiparisAlt = altlar.ToArray();
                }

                // With MirolorDatabase this call leaves the connection open while a transaction is
                // running.
                Db.CloseConnection();

                return list.ToArray();
            }
            catch (Exception ex)
            {
                // Any failure surfaces as this message, with the original exception inside.
                throw CreateException(ex, EHataTipi.Goster, "Sipariş listesi oluşturulamadı !!!", true);
            }
        }
    }
}
