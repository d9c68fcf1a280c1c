using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MirolorFramework.CommonClasses;
using MirolorFramework.IDatabase;
using Ixdetec.Server.BusinessLayer.FaturaSistemi;
using Ixdetec.Server.DataClasses.FaturaSistemi;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdetec.Server.Tests
{
    /// <summary>
    /// Each test starts on empty tables of the database that stubs/postgres.sh makes, with the lookups below,
    /// and the central bank's address pointed at stubs/tcmb.
    /// </summary>
    public abstract class VeritabaniTesti
    {
        protected const int AYLIK = 1, YOK = 2, ORDER = 3;
        protected const int TL = 1, USD = 2, EURO = 3;
        protected const int MIKTAR = 1, ADET = 2;

        private static readonly MirolorDatabase db = new MirolorDatabase();

        protected VeritabaniTesti()
        {
            Environment.SetEnvironmentVariable("MERKEZ_BANKASI_KUR_ADRESI", Path.Combine(AppContext.BaseDirectory, "tcmb") + "/");
            db.ExecuteNonQuery(@"truncate SATIS_FATURA_ALT, SATIS_FATURA, SATIS_FATURA_SON_ALT, SATIS_FATURA_SON, SIPARIS_ALICI, SIPARIS_ALT, SIPARIS,
                FIRMA, SATIS_FATURA_GRUP, SATIS_FATURA_KAYIT, MUHASEBE_HESAP, SATIS_FATURA_SABLON restart identity");
            Ekle("FIRMA", new { FIRMA_ADI = "Acme Lojistik" });
            Ekle("FIRMA", new { FIRMA_ADI = "Beta Kimya" });
            Ekle("SATIS_FATURA_GRUP", new { GRUP_ADI = "AYLIK" });
            Ekle("SATIS_FATURA_GRUP", new { GRUP_ADI = "Yok" });
            Ekle("SATIS_FATURA_GRUP", new { GRUP_ADI = "ORDER" });
            Ekle("SATIS_FATURA_KAYIT", new { TARIHE_GORE_GRUP = 0, YAZIYLA_DIL = "TURKCE" });
            Ekle("MUHASEBE_HESAP", new { HESAP_KODU = "600.01" });
            Ekle("SATIS_FATURA_SABLON", new { UCRETLENDIRME = 45.0, PARA_CINSI = USD });
        }

        protected static FaturaBL FaturaBL()
        {
            return new FaturaBL(new LsSession { LS_FIRMA_ID = 1, KULLANICI_ID = 7 });
        }

        /// <summary>Inserts one row with the given columns and returns its ID.</summary>
        protected static int Ekle(string tablo, object satir)
        {
            Dictionary<string, object> alanlar = satir as Dictionary<string, object> ?? Alanlar(satir);
            string sql = string.Format("insert into {0} ({1}) values ({2}) returning ID", tablo,
                string.Join(", ", alanlar.Keys), string.Join(", ", alanlar.Keys.Select(k => "@" + k)));
            return (int)db.ExecuteScaler(sql, alanlar.Select(a => new CreaParameter(a.Key, a.Value)).ToArray());
        }

        /// <summary>The first value of a query, with @ID as id.</summary>
        protected static object Deger(string sql, int id = 0)
        {
            return db.ExecuteScaler(sql, new CreaParameter("ID", id));
        }

        /// <summary>The group of one customer with no grouping date, and what its invoice is saved with.</summary>
        protected static COMPLEX_FLITRE_FATURA_KAYIT Grup(int cari, int grup)
        {
            return new COMPLEX_FLITRE_FATURA_KAYIT
            {
                CARI_HESAP_ID = cari, GRUP_ID = grup, GRUP_TARIH_HAFTA = "", PARA_BIRIMI_ID = TL,
                FATURA_SERI = "A", FATURA_SIRA = 17, FATURA_TARIHI = new DateTime(2026, 12, 13), FATURA_ACIKLAMA = "Aralık"
            };
        }

        /// <summary>A new order and its row waiting to be invoiced for firm 1; ekstra overrides the row's columns.</summary>
        protected static int Siparis(int cari, int grup, object ekstra = null)
        {
            int siparis = Ekle("SIPARIS", new { SIPARIS_TARIHI = new DateTime(2026, 12, 1), SIPARIS_ORDER = 500 });
            Dictionary<string, object> satir = Alanlar(new
            {
                LS_FIRMA_ID = 1, SIPARIS_ID = siparis, CARI_HESAP = cari, FATURA_GRUP_ID = grup, SATIS_FATURA_KAYIT_ID = 1,
                GRUP_TURU = 1, FATURA_PARA_CINSI = TL, TUTAR = 100.0, KDV_TOPLAM = 20.0, GENEL_TOPLAM = 120.0, KUR_USD = 32.0, KUR_EURO = 35.0
            });
            foreach (var alan in Alanlar(ekstra))
                satir[alan.Key] = alan.Value;
            return Ekle("SATIS_FATURA", satir);
        }

        /// <summary>A charge line of an order row: miktar x birimUcret, with the template of 45 USD.</summary>
        protected static int Kalem(int satisFatura, string aciklama, double ucretlendirma, int paraCinsi, int carpan = ADET, double miktar = 1, double birimUcret = 0)
        {
            return Ekle("SATIS_FATURA_ALT", new
            {
                SATIS_FATURA_ID = satisFatura, SABLON_ID = 1, FATURA_ACIKLAMA = aciklama, UCRETLENDIRMA = ucretlendirma, KDV = 20,
                PARA_CINSI = paraCinsi, CARPAN = carpan, HESAP_KODU = 1, YUK_MIKTAR = miktar * 1000, FATURA_MIKTAR = miktar,
                FATURA_BIRIM_UCRET = birimUcret, FATURA_TUTAR = miktar * birimUcret
            });
        }

        private static Dictionary<string, object> Alanlar(object satir)
        {
            return satir == null ? new Dictionary<string, object>() : satir.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(satir));
        }
    }
}
