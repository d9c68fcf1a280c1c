/*
 * Lists the calls the service layer makes into the sales-invoice business layer, from listing
 * customers and groups through computing, saving, cancelling and regrouping invoices.
 */
using System;
using Ixdetec.Server.DataClasses.Complex;
using Ixdetec.Server.DataClasses.FaturaSistemi;

namespace Ixdetec.Server.IBusinessLayer.IFaturaSistemi
{
    /// <summary>The sales-invoice business layer as the service layer calls it.</summary>
    public interface IFaturaBL
    {
        COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] GetSatisFaturaCariHesaplarList();
        COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] GetSatisFaturaList(int cariHesapId, bool guncelTutarlar);
        CUSTOM_FATURA_LIST[] GetSatisFaturaSiparislerList(COMPLEX_FLITRE_FATURA_KAYIT data);
        CUSTOM_FATURA_ALT_LIST[] GetSatisFaturaAltList(int satisFaturaId);
        COMPLEX_FATURA_KAYIT GetFaturaHesapla(COMPLEX_FLITRE_FATURA_KAYIT data);
        /// <summary>
        /// Returns the new SATIS_FATURA_SON id, which SaveFaturaIptal takes.
        /// </summary>
        int SaveFatura(COMPLEX_FLITRE_FATURA_KAYIT data, COMPLEX_FATURA_KAYIT data2);
        Boolean SaveFaturaIptal(int faturaSonId);
        Boolean SaveFaturaGrup(int satisFaturaId, string grupTarihi);
        double[] GetMerkezBankasiKurlar();
        /// <summary>
        /// With ucretlendirme true, only lines that carry a charge come back.
        /// </summary>
        satisFaturaAltDB[] GetSatisFaturaAltListESKI(int satisFaturaID, Boolean ucretlendirme);
    }
}
