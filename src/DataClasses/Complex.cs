/*
 * Holds the shapes of an order row of SATIS_FATURA with its charge lines, and the filter that
 * picks an order for SiparisBL.Get_Siparisler. satisFaturaDB carries its lines in SATIS_FATURA_ALT
 * and may carry the order itself in SIPARIS_DB, beside the order's dates as nullable values.
 * satisFaturaAltDB is the element type that GetSatisFaturaAltListESKI returns.
 */
using System;
using Ixdetec.Server.DataClasses.Complex.CS.DB;

namespace Ixdetec.Server.DataClasses.Complex
{
    /// <summary>An order row of SATIS_FATURA as the old list read it.</summary>
    public class satisFaturaDB
    {
        public int ID { get; set; }
        public int SIPARIS { get; set; }
        public int SIPARIS_ALT_ID { get; set; }
        public string CARI_HESAP { get; set; }
        public string PARA_CINSI { get; set; }
        public string DOKUMAN { get; set; }
        public int DOKUMAN_ID { get; set; }
        public string YAZIYLA_DIL { get; set; }
        public string FATURA_GRUP { get; set; }
        public DateTime FATURA_TARIH { get; set; }
        /// <summary>
        /// SERI and SIRA are text here, while COMPLEX_FLITRE_FATURA_KAYIT carries the number as an
        /// int; the save test finds the number stored in SATIS_FATURA as the text '17'.
        /// </summary>
        public string SERI { get; set; }
        public string SIRA { get; set; }
        public double KUR_USD { get; set; }
        public double KUR_EURO { get; set; }
        public string ACIKLAMA { get; set; }
        public double TUTAR { get; set; }
        public double KDV_TOPLAM { get; set; }
        public double GENEL_TOPLAM { get; set; }
        public string FATURA_UNVAN { get; set; }
        public string FATURA_VERGI_DAIRE { get; set; }
        public string FATURA_VERGI_NO { get; set; }
        public string FATURA_ADRES { get; set; }
        public int FATURA_KAYIT_ID { get; set; }
        public int YUKLEME { get; set; }
        public int TAHLIYE { get; set; }
        public int SATIS_FATURA_SON_ID { get; set; }
        public int CARI_HESAP_TURU { get; set; }
        public int GRUP_TURU { get; set; }
        public int FATURA_TUR { get; set; }
        public string FATURA_TUR_ADI { get; set; }
        public int cariHesapId { get; set; }
        public int grupId { get; set; }
        public int paraBirimiId { get; set; }
        public string TANKCONTAINER_NO { get; set; }
        public string FATURA_TARIHI_SECENEK { get; set; }
        public int grupKod { get; set; }
        public int grupSiparis { get; set; }
        public string grupTarih { get; set; }
        public satisFaturaAltDB[] SATIS_FATURA_ALT { get; set; }
        public SIPARIS_DB SIPARIS_DB { get; set; }
        /// <summary>
        /// Nullable, so a missing date stays null instead of DateTime.MinValue; the receiver and
        /// sub-order dates in SIPARIS_DB are nullable in the same way.
        /// </summary>
        public DateTime? SIPARIS_TARIHI { get; set; }
        public DateTime? YUKLEME_TARIHI { get; set; }
        public DateTime? TAHLIYE_TARIHI { get; set; }
        public DateTime? TERMINAL_VARIS_TARIHI { get; set; }
    }

    /// <summary>A charge line of SATIS_FATURA_ALT with its template's unit price.</summary>
    public class satisFaturaAltDB
    {
        public int id { get; set; }
        public string SABLON_ADI { get; set; }
        public int SABLON_ID { get; set; }
        public string FATURA_ACIKLAMA { get; set; }
        public double UCRETLENDIRME { get; set; }
        public int KDV { get; set; }
        public double FATURA_TUTAR { get; set; }
        public string PARA_CINSI { get; set; }
        public int paraBirimiId { get; set; }
        public string CARPAN { get; set; }
        public int carpanId { get; set; }
        public double CARPAN_ALT_MIKTAR { get; set; }
        public double CARPAN_TOLERANS { get; set; }
        public double CARPAN_YUZDE { get; set; }
        public string CARPAN_ALT_SIPARIS { get; set; }
        /// <summary>
        /// Account code as text; the ESKI list test expects '600.01' here, while hesapKoduId holds
        /// the numeric id.
        /// </summary>
        public string MUHASEBE_HESAP_KODU { get; set; }
        public int hesapKoduId { get; set; }
        public double YUK_MIKTAR { get; set; }
        public int EKIPMAN_ISTIAP_HADDI { get; set; }
        public int PARSIYEL_ALICI_SAYI { get; set; }
        public double PARSIYEL_TUTAR { get; set; }
        public double FATURA_BIRIM_UCRET { get; set; }
        public double FATURA_MIKTAR { get; set; }
        public double BIRIM_UCRET { get; set; }
        /// <summary>
        /// Holds a currency id, not a rate: the ESKI list test expects the USD id here for a line
        /// priced in TL.
        /// </summary>
        public int BIRIM_UCRET_KUR { get; set; }
    }

    /// <summary>Which order SiparisBL.Get_Siparisler reads: cancelled ones too or not, with its receivers and sub-orders or not.</summary>
    public class SiparisFilter
    {
        /// <summary>
        /// Sets all three fields at once. Get_Siparisler uses SIPARIS_ID in each of its queries,
        /// adds the cancelled-row filter only when IPTAL_DAHIL is false, and reads receivers and
        /// sub-orders only when DETAY_DAHIL is true.
        /// </summary>
        public SiparisFilter(int siparisId, bool iptalDahil, bool detayDahil)
        {
            SIPARIS_ID = siparisId;
            IPTAL_DAHIL = iptalDahil;
            DETAY_DAHIL = detayDahil;
        }

        public int SIPARIS_ID { get; set; }
        public bool IPTAL_DAHIL { get; set; }
        public bool DETAY_DAHIL { get; set; }
    }
}
