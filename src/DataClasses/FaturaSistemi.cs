/*
 * Defines what the sales-invoice calls exchange. The two CUSTOM_ classes are rows of database
 * functions, and COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR is one invoice group of a customer with
 * its total. COMPLEX_FLITRE_FATURA_KAYIT names such a group and adds the header values for the
 * save. COMPLEX_FATURA_KAYIT is the computed invoice with its lines.
 */
using System;

namespace Ixdetec.Server.DataClasses.FaturaSistemi
{
    /// <summary>One order row of the firm waiting to be invoiced: a row of the database function CUSTOM_FATURA_LIST.</summary>
    public class CUSTOM_FATURA_LIST
    {
        /// <summary>
        /// Nullable because BusinessLayerBase.GetCustomEntities skips NULL columns and leaves the
        /// property null. It builds 'select * from &lt;class name&gt;(...)' and matches columns to
        /// properties by name, ignoring case, so renaming the class or a property breaks the
        /// mapping.
        /// </summary>
        public int? ID { get; set; }
        public int? SIPARIS_ID { get; set; }
        public int? CARI_HESAP_ID { get; set; }
        public string CARI_HESAP { get; set; }
        public string FATURA_GRUP { get; set; }
        public int? FATURA_GRUP_ID { get; set; }
        public int? GRUP_KODU { get; set; }
        public int? GRUP_SIPARIS { get; set; }
        public string GRUP_TARIHI { get; set; }
        public string FATURA_PARA_CINSI { get; set; }
        public int? FATURA_PARA_CINSI_ID { get; set; }
        public int? GRUP_TURU { get; set; }
        public string YAZIYLA_DIL { get; set; }
        public double? TUTAR { get; set; }
        public double? KDV_TOPLAM { get; set; }
        public double? GENEL_TOPLAM { get; set; }
        public double? KUR_USD { get; set; }
        public double? KUR_EURO { get; set; }
    }

    /// <summary>One charge line of an order row: a row of the database function CUSTOM_FATURA_ALT_LIST.</summary>
    public class CUSTOM_FATURA_ALT_LIST
    {
        public string FATURA_ACIKLAMA { get; set; }
        public double? UCRETLENDIRMA { get; set; }
        public int? KDV { get; set; }
        public string PARA_CINSI { get; set; }
        public int? PARA_CINSI_ID { get; set; }
        public double? FATURA_TUTAR { get; set; }
        public string CARPAN { get; set; }
        public int? carpanId { get; set; }
        public int? HESAP_KODU_ID { get; set; }
        public double? YUK_MIKTAR { get; set; }
        public double? FATURA_BIRIM_UCRET { get; set; }
        public double? FATURA_MIKTAR { get; set; }
        public double? BIRIM_UCRET { get; set; }
    }

    /// <summary>
    /// One invoice group of a customer. GRUP is display text such as "AYLIK" or "Sipariş Ref: 3",
    /// and a one-order group has GRUP_KODU 1 and that row's id in GRUP_SIPARIS.
    /// </summary>
    public class COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR
    {
        public int CARI_HESAP_ID { get; set; }
        public string CARI_HESAP { get; set; }
        public string GRUP { get; set; }
        public int GRUP_ID { get; set; }
        public int GRUP_KODU { get; set; }
        public int GRUP_SIPARIS { get; set; }
        public string GRUP_TARIH_HAFTA { get; set; }
        public string PARA_CINSI { get; set; }
        public int PARA_CINSI_ID { get; set; }
        /// <summary>
        /// The group's row amounts summed, then rounded to two places in the tests: 100.0 and
        /// 50.004 give 150.0.
        /// </summary>
        public double TUTAR { get; set; }
    }

    /// <summary>Which group of a customer is meant, and what its invoice is to be saved with.</summary>
    public class COMPLEX_FLITRE_FATURA_KAYIT
    {
        public int CARI_HESAP_ID { get; set; }
        public int GRUP_ID { get; set; }
        public int GRUP_KODU { get; set; }
        public int GRUP_SIPARIS { get; set; }
        public string GRUP_TARIH_HAFTA { get; set; }
        public double KUR_USD { get; set; }
        public double KUR_EURO { get; set; }
        public int PARA_BIRIMI_ID { get; set; }
        public string FATURA_ACIKLAMA { get; set; }
        public string FATURA_SERI { get; set; }
        public int FATURA_SIRA { get; set; }
        public DateTime FATURA_TARIHI { get; set; }
    }

    public class COMPLEX_FATURA_KAYIT
    {
        /// <summary>
        /// The tests expect all three rounded to two places: 100.004, 20.0008 and 120.0048 give
        /// 100.0, 20.0 and 120.0.
        /// </summary>
        public double TUTAR { get; set; }
        public double KDV_TOPLAM { get; set; }
        public double GENEL_TOPLAM { get; set; }
        /// <summary>
        /// Saving with this left null fails after the header insert, and everything is rolled back.
        /// </summary>
        public COMPLEX_FATURA_KALEMLER[] KALMELER { get; set; }
    }

    public class COMPLEX_FATURA_KALEMLER
    {
        public string ACIKLAMA { get; set; }
        public double MIKTAR { get; set; }
        public double BIRIM_UCRET { get; set; }
        public double TUTAR { get; set; }
        public string PARA_CINSI { get; set; }
        public int PARA_CINSI_ID { get; set; }
        public int KDV { get; set; }
        public int MUHASEBE_HESAP_KODU { get; set; }
    }
}
