/*
 * Builds sales invoices from per-order invoice rows for the session's firm. Rows are read through
 * GetCustomEntities or raw SQL readers, grouped by customer account and invoice group, and
 * totalled. GetFaturaHesapla then turns a filter into totals and line items. SaveFatura writes
 * them as one SATIS_FATURA_SON header with SATIS_FATURA_SON_ALT lines and stamps the matched
 * SATIS_FATURA rows with the header id. SaveFaturaIptal clears that link again. The session's firm
 * and user ids and the shared Db connection and transaction are used throughout. The ESKI region
 * recomputes amounts per sub-row and writes them back to the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MirolorFramework.CommonClasses;
using MirolorFramework.BLBase;
using MirolorFramework.IDatabase;
using Ixdetec.Server.IBusinessLayer.IFaturaSistemi;
using Ixdetec.Server.DataClasses.FaturaSistemi;
using Ixdetec.Server.DataClasses;
using Ixdetec.Server.DataClasses.Complex;
using Ixdetec.Server.DataClasses.Complex.CS.DB;

namespace Ixdetec.Server.BusinessLayer.FaturaSistemi
{
    /// <summary>
    /// Each public method except SaveFaturaGrup, GetMerkezBankasiKurlar and
    /// GetSatisFaturaAltListESKI catches every exception and throws what CreateException builds
    /// from it with EHataTipi.Goster and a Turkish message. A caller therefore sees one wrapped
    /// error type whichever step failed.
    /// </summary>
    public class FaturaBL : BusinessLayerBase, IFaturaBL
    {
        /// <summary>
        /// Uses only the session; the base class decides which database Db refers to.
        /// </summary>
        public FaturaBL(LsSession session)
            : base(session)
        {
        }

        /// <summary>
        /// Lets the caller hand in the database that Db, and so every query and transaction below,
        /// runs on.
        /// </summary>
        public FaturaBL(LsSession session, IMirolorDatabase db)
            : base(session, db)
        {
        }

        /// <summary>
        /// Returns one row per distinct customer account that has invoice rows for the session
        /// firm; only CARI_HESAP and CARI_HESAP_ID are filled, and no amounts.
        /// </summary>
        public COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] GetSatisFaturaCariHesaplarList()
        {
            try
            {
                // Loads every invoice row of the firm, with the session firm id passed as
                // LS_FIRMA_ID; filtering by account is not done here.
                CUSTOM_FATURA_LIST[] data = GetCustomEntities<CUSTOM_FATURA_LIST>
                       (
                         new CreaParameter("LS_FIRMA_ID", LsSession.LS_FIRMA_ID)
                       );

                // The anonymous key compares both members, so one id that appears under two
                // different names yields two rows; LINQ GroupBy keeps the order in which each key
                // first appears.
                var cariListesi = data
                    .GroupBy(s => new { s.CARI_HESAP_ID, s.CARI_HESAP })
                    .Select(g => new { g.Key.CARI_HESAP_ID, g.Key.CARI_HESAP });

                var list = new List<COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR>();

                foreach (var i in cariListesi)
                {
                    var row = new COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR();
                    row.CARI_HESAP = i.CARI_HESAP;
                    // A row with no account id becomes ID 0. Passing that 0 back to
                    // GetSatisFaturaList matches nothing, because a null CARI_HESAP_ID never
                    // equals 0 in the lifted comparison there.
                    row.CARI_HESAP_ID = !i.CARI_HESAP_ID.HasValue ? 0 : i.CARI_HESAP_ID.Value;

                    list.Add(row);
                }

                // No data gives an empty array, not null.
                return list.ToArray();
            }
            catch (Exception ex)
            {
                // The exception is thrown with the throw keyword, so the caller never receives the
                // raw database or LINQ error.
                throw CreateException(ex, EHataTipi.Goster, "Cari hesap listesi oluşturulamadı !!!", true);
            }
        }

        /// <summary>
        /// Returns one row per invoice group of one account. When guncelTutarlar is true, TUTAR is
        /// the rounded sum from GetSatisFaturaTutarHesapla for that group; when it is false, TUTAR
        /// is 0.
        /// </summary>
        public COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] GetSatisFaturaList(int cariHesapId,bool guncelTutarlar)
        {
            try
            {
                // Filters in memory after loading all firm rows; rows whose CARI_HESAP_ID is null
                // never match cariHesapId.
                List<CUSTOM_FATURA_LIST> data = GetCustomEntities<CUSTOM_FATURA_LIST>
                        (
                            new CreaParameter("LS_FIRMA_ID", LsSession.LS_FIRMA_ID)
                        )
                        .Where(x=>x.CARI_HESAP_ID == cariHesapId).ToList();

                // A group is one distinct combination of all nine fields. For example, two rows of
                // the same group and date that differ only in FATURA_PARA_CINSI_ID produce two
                // rows in the result.
                var satisFatura = data
                    .GroupBy(s => new
                    {
                        s.CARI_HESAP_ID,
                        s.CARI_HESAP,
                        s.FATURA_GRUP,
                        s.FATURA_GRUP_ID,
                        s.GRUP_KODU,
                        s.GRUP_SIPARIS,
                        s.GRUP_TARIHI,
                        s.FATURA_PARA_CINSI,
                        s.FATURA_PARA_CINSI_ID
                    })
                    .Select(g => new
                    {
                        g.Key.CARI_HESAP_ID,
                        g.Key.CARI_HESAP,
                        g.Key.FATURA_GRUP,
                        g.Key.FATURA_GRUP_ID,
                        g.Key.GRUP_KODU,
                        g.Key.GRUP_SIPARIS,
                        g.Key.GRUP_TARIHI,
                        g.Key.FATURA_PARA_CINSI,
                        g.Key.FATURA_PARA_CINSI_ID,
                    });

                var list = new List<COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR>();

                foreach (var i in satisFatura)
                {
                    var row = new COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR();
                    row.CARI_HESAP = i.CARI_HESAP;
                    // CARI_HESAP_ID cannot be null here because the filter matched it to an int.
                    // The other .Value calls throw when that group field is null, and the whole
                    // call then fails with the wrapped message.
                    row.CARI_HESAP_ID = i.CARI_HESAP_ID.Value;
                    row.GRUP = i.FATURA_GRUP;
                    row.GRUP_ID = i.FATURA_GRUP_ID.Value;
                    row.GRUP_KODU = i.GRUP_KODU.Value;
                    row.GRUP_SIPARIS = i.GRUP_SIPARIS.Value;
                    row.GRUP_TARIH_HAFTA = i.GRUP_TARIHI;
                    row.PARA_CINSI = i.FATURA_PARA_CINSI;
                    row.PARA_CINSI_ID = i.FATURA_PARA_CINSI_ID.Value;
                    // Passes the group's key as a filter with both rates 0, so
                    // GetSatisFaturaTutarHesapla loads the central bank rates. It also queries the
                    // invoice rows again, once for every group row.
                    row.TUTAR = guncelTutarlar == true ? GetSatisFaturaTutarHesapla(new COMPLEX_FLITRE_FATURA_KAYIT()
                                                                                    { 
                                                                                        CARI_HESAP_ID = row.CARI_HESAP_ID ,
                                                                                        GRUP_ID = row.GRUP_ID,
                                                                                        GRUP_KODU = row.GRUP_KODU,
                                                                                        GRUP_SIPARIS = row.GRUP_SIPARIS,
                                                                                        GRUP_TARIH_HAFTA = row.GRUP_TARIH_HAFTA,
                                                                                        KUR_USD = 0,
                                                                                        KUR_EURO = 0
                                                                                    }
                                                                                    ) : 0;

                    list.Add(row);
                }

                return list.ToArray();
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Fatura listesi oluşturulamadı !!!", true);
            }
        }

        /// <summary>
        /// Returns the invoice rows of one invoice group: same account, group id, group code and
        /// group date. When GRUP_KODU is 0 the last condition compares GRUP_SIPARIS with itself and
        /// is always true, so every order of the group matches. Otherwise only rows whose
        /// SIPARIS_ID equals GRUP_SIPARIS match; for example, GRUP_KODU 5 with GRUP_SIPARIS 120
        /// keeps only order 120.
        /// </summary>
        public CUSTOM_FATURA_LIST[] GetSatisFaturaSiparislerList(COMPLEX_FLITRE_FATURA_KAYIT data)
        {
            try
            {
                return GetCustomEntities<CUSTOM_FATURA_LIST>
                    (
                      new CreaParameter("LS_FIRMA_ID", LsSession.LS_FIRMA_ID)
                    )
                    .Where(x => x.CARI_HESAP_ID == data.CARI_HESAP_ID && x.FATURA_GRUP_ID == data.GRUP_ID && x.GRUP_KODU == data.GRUP_KODU && x.GRUP_TARIHI == data.GRUP_TARIH_HAFTA && data.GRUP_SIPARIS == (data.GRUP_KODU == 0 ? data.GRUP_SIPARIS : x.SIPARIS_ID)).ToArray();
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Fatura listesi oluşturulamadı !!!", true);
            }
        }

        /// <summary>
        /// Loads the detail rows of one SATIS_FATURA row by its id; no firm or charge filter is
        /// applied here.
        /// </summary>
        public CUSTOM_FATURA_ALT_LIST[] GetSatisFaturaAltList(int satisFaturaId)
        {
            try
            {
                return
                    GetCustomEntities<CUSTOM_FATURA_ALT_LIST>
                        (
                         new CreaParameter("SATIS_FATURA_ID", satisFaturaId)
                        );
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Fatura listesi oluşturulamadı !!!", true);
            }
        }

        /// <summary>
        /// Builds the invoice to be saved: header totals from all matched rows, and line items
        /// whose form depends on whether one or several orders matched. An empty match makes the
        /// [0] index throw, and the error is rethrown wrapped.
        /// </summary>
        public COMPLEX_FATURA_KAYIT GetFaturaHesapla(COMPLEX_FLITRE_FATURA_KAYIT data)
        {
            try
            {
                double guncelTutar = GetSatisFaturaTutarHesapla(data);

                CUSTOM_FATURA_LIST[] siparisListesi = GetSatisFaturaSiparislerList(data);
                // Detail rows of the first matched row only. They supply the single-order lines
                // and the KDV and account code of the GRUP_TURU 1 summary line. The first row is
                // whichever one GetCustomEntities returned first.
                CUSTOM_FATURA_ALT_LIST[] altlar = GetSatisFaturaAltList((int)siparisListesi[0].ID);

                COMPLEX_FATURA_KAYIT fatura = new COMPLEX_FATURA_KAYIT();
                List<COMPLEX_FATURA_KALEMLER> list = new List<COMPLEX_FATURA_KALEMLER>();

                // Totals are summed unrounded and rounded once. For example, rows of 10.004 and
                // 10.004 give 20.008, which rounds to 20.01, where rounding each row first would
                // give 20.00.
                double tutar = (double)siparisListesi.Sum(x => x.TUTAR);
                double kdv = (double)siparisListesi.Sum(x => x.KDV_TOPLAM);
                double gtoplam = (double)siparisListesi.Sum(x => x.GENEL_TOPLAM);

                fatura.TUTAR = Math.Round(tutar, 2);
                fatura.KDV_TOPLAM = Math.Round(kdv, 2);
                fatura.GENEL_TOPLAM = Math.Round(gtoplam, 2);

                // With more than one matched order the invoice is a group invoice. When GRUP_TURU
                // is neither 1 nor 2 no line items are added, and KALMELER ends up as an empty
                // array.
                if (siparisListesi.Length > 1)
                {
                    // Type 1 gives a single summary line: quantity 1, and both unit price and
                    // amount equal to the rounded total.
                    if (siparisListesi[0].GRUP_TURU == 1)
                    {
                        var row = new COMPLEX_FATURA_KALEMLER();
                        // Any YAZIYLA_DIL other than exactly "TURKCE" gives the English text.
                        row.ACIKLAMA = siparisListesi[0].YAZIYLA_DIL == "TURKCE" ? "TAŞIMALAR ÜCRETİ TOPLAMI" : "TOTAL INVOIVE";
                        row.MIKTAR = 1;
                        row.PARA_CINSI = siparisListesi[0].FATURA_PARA_CINSI;
                        row.PARA_CINSI_ID = (int)siparisListesi[0].FATURA_PARA_CINSI_ID;
                        // Throws when the first order has no detail rows, because altlar[0] does
                        // not exist.
                        row.KDV = (int)altlar[0].KDV;
                        row.BIRIM_UCRET = Math.Round(tutar, 2);
                        row.TUTAR = Math.Round(tutar, 2);
                        row.MUHASEBE_HESAP_KODU = (int)altlar[0].HESAP_KODU_ID;

                        list.Add(row);
                    }
                    else if (siparisListesi[0].GRUP_TURU == 2) // GRUP TURÜ GROUP ORDER ise
                    {
                        // her bir sipariş için ayrı ayrı can ücretlerini eklet
                        var siparisKalemleri = new List<COMPLEX_FATURA_KALEMLER>();
                        // Issues one detail query per order and keeps only rows whose
                        // UCRETLENDIRMA is not 0, so uncharged items never become lines.
                        for (int i = 0; i < siparisListesi.Length; i++)
                        {
                            CUSTOM_FATURA_ALT_LIST[] altlari = GetSatisFaturaAltList((int)siparisListesi[i].ID);
                            for (int j = 0; j < altlari.Length; j++)
                            {
                                if (altlari[j].UCRETLENDIRMA != 0)
                                {
                                    var row = new COMPLEX_FATURA_KALEMLER();
                                    row.ACIKLAMA = altlari[j].FATURA_ACIKLAMA;
                                    // When carpanId is 1 the stored FATURA_MIKTAR is used; any
                                    // other value counts as a quantity of 1.
                                    row.MIKTAR = altlari[j].carpanId != 1 ? 1 : (double)altlari[j].FATURA_MIKTAR;
                                    row.PARA_CINSI = altlari[j].PARA_CINSI;
                                    row.PARA_CINSI_ID = (int)altlari[j].PARA_CINSI_ID;
                                    row.KDV = (int)altlari[j].KDV;
                                    row.BIRIM_UCRET = Math.Round((double)altlari[j].FATURA_BIRIM_UCRET, 2);
                                    row.TUTAR = Math.Round((double)altlari[j].FATURA_TUTAR, 2);
                                    row.MUHASEBE_HESAP_KODU = (int)altlari[j].HESAP_KODU_ID;

                                    siparisKalemleri.Add(row);
                                }
                            }
                        }
                        // Merges equal items across orders. Because unit prices were already
                        // rounded at the previous step, values that differ only beyond two
                        // decimals merge. For example, two orders each with "Freight" at 50.00,
                        // quantity 2 and amount 100 become one line with quantity 4 and amount
                        // 200. PARA_CINSI_ID comes from the first item of the group.
                        var gruped = siparisKalemleri.GroupBy(s => new { s.ACIKLAMA, s.BIRIM_UCRET, s.KDV, s.PARA_CINSI, s.MUHASEBE_HESAP_KODU })
                        .Select(g => new
                        {
                            g.Key.ACIKLAMA,
                            g.Key.BIRIM_UCRET,
                            g.Key.KDV,
                            g.Key.PARA_CINSI,
                            g.First().PARA_CINSI_ID,
                            g.Key.MUHASEBE_HESAP_KODU,
                            TOPLAM_MIKTAR = g.Sum(p => p.MIKTAR),
                            TOPLAM_TUTAR = g.Sum(p => p.TUTAR)
                        });

                        // Each merged group becomes one line, with the summed amount rounded again
                        // to 2 places.
                        foreach(var ic in gruped)
                        {
                            list.Add(new COMPLEX_FATURA_KALEMLER
                            {
                                ACIKLAMA = ic.ACIKLAMA,
                                BIRIM_UCRET = Math.Round(ic.BIRIM_UCRET,2),
                                KDV = ic.KDV,
                                PARA_CINSI = ic.PARA_CINSI,
                                PARA_CINSI_ID = ic.PARA_CINSI_ID,
                                MIKTAR = ic.TOPLAM_MIKTAR,
                                TUTAR = Math.Round(ic.TOPLAM_TUTAR,2),
                                MUHASEBE_HESAP_KODU = ic.MUHASEBE_HESAP_KODU

                            });
                        }
                    }
                }
                else
                {
                    // With exactly one matched order, each charged detail row of that order
                    // becomes its own line.
                    foreach (var alt in altlar)
                    {
                        if (alt.UCRETLENDIRMA != 0)
                        {
                            var row = new COMPLEX_FATURA_KALEMLER();
                            // When CARPAN is "MIKTAR" the description gets " (load X unit price)",
                            // with the price rounded to 2 places. A TL line (currency 1) on a EURO
                            // invoice (3) or a USD invoice (2) also gets its TL charge and the
                            // row's rate. For example, Navlun, load 20, price 12.5, charge 250,
                            // KUR_EURO 31.25 gives "Navlun (20 X 12.5) (250.00 TL / 31.2500 EURO
                            // KUR)"; the separators follow the current culture.
                            row.ACIKLAMA = alt.FATURA_ACIKLAMA +
                                (alt.CARPAN == "MIKTAR" ? " (" + (alt.YUK_MIKTAR).ToString() + " X " + (Math.Round((double)alt.BIRIM_UCRET, 2)).ToString() + ")" : "") + " " +
                                (siparisListesi[0].FATURA_PARA_CINSI_ID == 3 && alt.PARA_CINSI_ID == 1 ? "(" + string.Format("{0:0.00}", alt.UCRETLENDIRMA) + " TL / " + string.Format("{0:0.0000}", siparisListesi[0].KUR_EURO) + " EURO KUR)" :
                                siparisListesi[0].FATURA_PARA_CINSI_ID == 2 && alt.PARA_CINSI_ID == 1 ? "(" + string.Format("{0:0.00}", alt.UCRETLENDIRMA) + " TL / " + string.Format("{0:0.0000}", siparisListesi[0].KUR_USD) + " USD KUR)" :
                                "");
                            // Uses the same quantity rule as the group-order branch.
                            row.MIKTAR = alt.carpanId != 1 ? 1 : (double)alt.FATURA_MIKTAR;
                            row.PARA_CINSI = alt.PARA_CINSI;
                            row.PARA_CINSI_ID = (int)alt.PARA_CINSI_ID;
                            row.KDV = (int)alt.KDV;
                            row.BIRIM_UCRET = Math.Round((double)alt.FATURA_BIRIM_UCRET, 2);
                            row.TUTAR = Math.Round((double)alt.FATURA_TUTAR, 2);
                            row.MUHASEBE_HESAP_KODU = (int)alt.HESAP_KODU_ID;

                            list.Add(row);
                        }
                    }
                }

                // The lines are attached only after every branch has run; they are saved later as
                // SATIS_FATURA_SON_ALT rows.
                fatura.KALMELER = list.ToArray();

                return fatura;
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Fatura Hesaplanırken Hata Oluştu !!!", true);
            }
        }

        /// <summary>
        /// Saves an invoice in one transaction: a header from data's metadata and data2's totals,
        /// one line row per data2.KALMELER entry, then the matched SATIS_FATURA rows stamped with
        /// the new header id. Totals and lines are stored as given and are not recomputed. Returns
        /// the new header id.
        /// </summary>
        public int SaveFatura(COMPLEX_FLITRE_FATURA_KAYIT data, COMPLEX_FATURA_KAYIT data2)
        {
            try
            {
                // All three steps share this transaction, so a failure in any of them rolls back
                // the header, the lines and the stamps together.
                Db.BeginTransaction();

                CreaParameter paramAciklama = new CreaParameter("ACIKLAMA", data.FATURA_ACIKLAMA);
                CreaParameter paramCariHesap = new CreaParameter("CARI_HESAP", data.CARI_HESAP_ID);
                // The stored rates are exactly those in data; a 0 in data is saved as 0, because
                // no rate lookup happens on this path.
                CreaParameter paramEuroKur = new CreaParameter("EURO_KUR", data.KUR_EURO);
                CreaParameter paramGenelToplam = new CreaParameter("GENEL_TOPLAM", data2.GENEL_TOPLAM);
                CreaParameter paramKdvToplam = new CreaParameter("KDV_TOPLAM", data2.KDV_TOPLAM);
                CreaParameter paramParaBirimi = new CreaParameter("PARA_BIRIMI", data.PARA_BIRIMI_ID);
                CreaParameter paramSeri = new CreaParameter("SERI", data.FATURA_SERI);
                CreaParameter paramSira = new CreaParameter("SIRA", data.FATURA_SIRA);
                CreaParameter paramTutar = new CreaParameter("TUTAR", data2.TUTAR);
                CreaParameter paramUsdKur = new CreaParameter("USD_KUR", data.KUR_USD);
                CreaParameter paramTarih = new CreaParameter("FATURA_TARIHI", data.FATURA_TARIHI);

                // The record time is the application server's local clock, formatted as text with
                // milliseconds; each line row takes its own reading, so its time can differ
                // slightly from the header's.
                CreaParameter paramKayitTarihi = new CreaParameter("@KAYIT_TARIHI", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now));
                CreaParameter paramKayitKullaniciId = new CreaParameter("@KAYIT_KULLANICI_ID", LsSession.KULLANICI_ID);
                CreaParameter paramLsFirmaId = new CreaParameter("@LS_FIRMA_ID", LsSession.LS_FIRMA_ID);

                // Output parameter filled by SET @O_ID = SCOPE_IDENTITY(), which in SQL Server
                // gives the identity created by the insert in the same batch, that is, the new
                // header's id.
                CreaParameter paramSatisFaturaSonId = new CreaParameter("O_ID", 0);
                paramSatisFaturaSonId.Direction = System.Data.ParameterDirection.Output;

                //01
                Db.ExecuteNonQuery(@"insert into SATIS_FATURA_SON(ACIKLAMA, CARI_HESAP, EURO_KUR, GENEL_TOPLAM, KDV_TOPLAM, PARA_BIRIMI, SERI, SIRA, TUTAR, USD_KUR,KAYIT_TARIHI,KAYIT_KULLANICI_ID,LS_FIRMA_ID, FATURA_TARIHI)values(@ACIKLAMA, @CARI_HESAP, @EURO_KUR, @GENEL_TOPLAM, @KDV_TOPLAM, @PARA_BIRIMI, @SERI, @SIRA, @TUTAR, @USD_KUR,@KAYIT_TARIHI, @KAYIT_KULLANICI_ID, @LS_FIRMA_ID, @FATURA_TARIHI)   SET @O_ID = SCOPE_IDENTITY() ",
                     paramAciklama,
                     paramCariHesap,
                     paramEuroKur,
                     paramGenelToplam,
                     paramKdvToplam,
                     paramParaBirimi,
                     paramSeri,
                     paramSira,
                     paramTutar,
                     paramUsdKur,
                     paramKayitTarihi,
                     paramKayitKullaniciId,
                     paramLsFirmaId,
                     paramSatisFaturaSonId,
                     paramTarih);

                //02
                for (int i = 0; i < data2.KALMELER.Length; i++)
                {
                    // One insert per line. An empty KALMELER leaves a header with no lines, while
                    // a null KALMELER throws and rolls the transaction back.
                    CreaParameter paramAciklamaAlt = new CreaParameter("ACIKLAMA", data2.KALMELER[i].ACIKLAMA);
                    CreaParameter paramBirimUcret = new CreaParameter("BIRIM_UCRET", data2.KALMELER[i].BIRIM_UCRET);
                    CreaParameter paramKdv = new CreaParameter("KDV", data2.KALMELER[i].KDV);
                    CreaParameter paramMiktar = new CreaParameter("MIKTAR", data2.KALMELER[i].MIKTAR);
                    CreaParameter paramParaBirimiAlt = new CreaParameter("PARA_BIRIMI", data2.KALMELER[i].PARA_CINSI_ID);
                    CreaParameter paramTutarAlt = new CreaParameter("TUTAR", data2.KALMELER[i].TUTAR);

                    // Every line points at the header through the id read from the output
                    // parameter after the header insert.
                    CreaParameter paramFaturaSatisFaturaSonId = new CreaParameter("FATURA_SON_ID", (int)paramSatisFaturaSonId.Value);
                    CreaParameter paramMuhasebeHesapKodu = new CreaParameter("MUHASEBE_HESAP_KODU", data2.KALMELER[i].MUHASEBE_HESAP_KODU);

                    CreaParameter paramAltKayitTarihi = new CreaParameter("@KAYIT_TARIHI", string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}", DateTime.Now));
                    CreaParameter paramAltKayitKullaniciId = new CreaParameter("@KAYIT_KULLANICI_ID", LsSession.KULLANICI_ID);
                    CreaParameter paramAltLsFirmaId = new CreaParameter("@LS_FIRMA_ID", LsSession.LS_FIRMA_ID);

                    Db.ExecuteNonQuery(@"insert into SATIS_FATURA_SON_ALT(ACIKLAMA, BIRIM_UCRET, KDV ,MIKTAR ,PARA_BIRIMI ,TUTAR, FATURA_SON_ID, KAYIT_TARIHI, KAYIT_KULLANICI_ID, LS_FIRMA_ID, MUHASEBE_HESAP_KODU) values(@ACIKLAMA, @BIRIM_UCRET, @KDV, @MIKTAR, @PARA_BIRIMI, @TUTAR, @FATURA_SON_ID, @KAYIT_TARIHI, @KAYIT_KULLANICI_ID, @LS_FIRMA_ID, @MUHASEBE_HESAP_KODU) ",
                        paramAciklamaAlt,
                        paramBirimUcret,
                        paramKdv,
                        paramMiktar,
                        paramParaBirimiAlt,
                        paramTutarAlt,
                        paramFaturaSatisFaturaSonId,
                        paramAltKayitTarihi,
                        paramAltKayitKullaniciId,
                        paramAltLsFirmaId,
                        paramMuhasebeHesapKodu);
                }

                //03

                CUSTOM_FATURA_LIST[] siparisListesi = GetSatisFaturaSiparislerList(data);
                // The rows to stamp are found again with the same filter at save time; they are
                // not carried over from the calculation. Every matched SATIS_FATURA row gets the
                // invoice date, series, number, rates, description and header id.
                for (int i = 0; i < siparisListesi.Length; i++)
                {
                    CreaParameter faturaGrupTarih = new CreaParameter("@FATURA_TARIH", data.FATURA_TARIHI);
                    CreaParameter faturaGrupSeri = new CreaParameter("@FATURA_SERI", data.FATURA_SERI);
                    // The number is sent as text here but in its own type in the header insert.
                    CreaParameter faturaGrupSira = new CreaParameter("@FATURA_SIRA", data.FATURA_SIRA.ToString());
                    CreaParameter faturaGrupUsdKur = new CreaParameter("@KUR_USD", data.KUR_USD);
                    CreaParameter faturaGrupEuroKur = new CreaParameter("@KUR_EURO", data.KUR_EURO);
                    CreaParameter faturaGrupAciklama = new CreaParameter("@ACIKLAMA", data.FATURA_ACIKLAMA);
                    CreaParameter faturaGrupSatisFaturaSonId = new CreaParameter("@SATIS_FATURA_SON_ID", (int)paramSatisFaturaSonId.Value);
                    CreaParameter satisFaturaKayitId = new CreaParameter("P_ID", siparisListesi[i].ID);

                    var query = "update SATIS_FATURA set FATURA_TARIH=@FATURA_TARIH, FATURA_SERI=@FATURA_SERI, FATURA_SIRA=@FATURA_SIRA,KUR_USD=@KUR_USD, KUR_EURO=@KUR_EURO, ACIKLAMA=@ACIKLAMA, SATIS_FATURA_SON_ID=@SATIS_FATURA_SON_ID WHERE ID = @P_ID";

                    Db.ExecuteNonQuery(query,
                        faturaGrupTarih,
                        faturaGrupSeri,
                        faturaGrupSira,
                        faturaGrupUsdKur,
                        faturaGrupEuroKur,
                        faturaGrupAciklama,
                        satisFaturaKayitId,
                        faturaGrupSatisFaturaSonId);
                }
                // Commits only after all stamps succeed; the id is returned after the commit.
                Db.CommitTransaction();
                return (int)paramSatisFaturaSonId.Value;
            }
            catch (Exception ex)
            {
                // Undoes every insert and update of this call before the error is wrapped.
                Db.RollbackTransaction();

                throw CreateException(ex, EHataTipi.Goster, "Fatura Kaydedilirken Hata Oluştu !!!", true);
            }
        }

        /// <summary>
        /// Cancels a saved invoice without deleting it. The linked SATIS_FATURA rows lose their
        /// invoice fields and their header link, and the header gets a cancel date. An unknown id
        /// updates no rows and still returns true; true is the only value returned, and failures
        /// throw instead.
        /// </summary>
        public Boolean SaveFaturaIptal(int faturaSonId)
        {
            try
            {
                Db.BeginTransaction();

                CreaParameter faturaGrupSatisFaturaSonId = new CreaParameter("@SATIS_FATURA_SON_ID", faturaSonId);

                // The link is reset to 0 rather than null. GetSatisFaturaListESKI also reads a
                // null link as 0, so both states look the same there.
                var query1 = @"update SATIS_FATURA set FATURA_TARIH=null, FATURA_SERI=null, FATURA_SIRA=null,
                    KUR_USD=null, KUR_EURO=null, ACIKLAMA=null, SATIS_FATURA_SON_ID=0 WHERE SATIS_FATURA_SON_ID=@SATIS_FATURA_SON_ID";

                Db.ExecuteNonQuery(query1, faturaGrupSatisFaturaSonId);

                // GETDATE() takes the time from the database server, not from the application
                // server's clock used for record times in SaveFatura.
                var query2 = @"update SATIS_FATURA_SON set IPTAL_TARIHI=GETDATE() WHERE ID=@ID";

                CreaParameter id = new CreaParameter("@ID", faturaSonId);

                Db.ExecuteNonQuery(query2, id);

                Db.CommitTransaction();

                return true;
            }
            catch (Exception ex)
            {
                Db.RollbackTransaction();

                throw CreateException(ex, EHataTipi.Goster, "Fatura İptal Edilirken Hata Oluştu !!!", true);
            }
        }

        /// <summary>
        /// Writes a group date string on one SATIS_FATURA row, with no transaction. Any error is
        /// swallowed and gives false, while a missing row still gives true. The text is stored as
        /// given, in whatever form the caller chose.
        /// </summary>
        public Boolean SaveFaturaGrup(int satisFaturaId, string grupTarihi)
        {
            try
            {
                
                CreaParameter paramId = new CreaParameter("ID", satisFaturaId);
                CreaParameter paramTarih = new CreaParameter("TARIH", grupTarihi);


                string Query = "update SATIS_FATURA set GRUP_TARIHI=@TARIH  WHERE ID = @ID";

                Db.ExecuteNonQuery(Query, paramId, paramTarih);

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the central bank rates. Index 0 is read as USD and index 1 as EURO, which
        /// matches how GetSatisFaturaTutarHesapla packs its own rates and how
        /// GetSatisFaturaListESKI passes them on.
        /// </summary>
        public double[] GetMerkezBankasiKurlar()
        {
            return new MerkezBankasiKurlariBL(LsSession).merkezBankasiKurlar(null);
        }

        #region Kod Optimizasyonu

        /// <summary>
        /// Uses the same filter as GetSatisFaturaSiparislerList, repeated inline. When both rates
        /// in data are 0 it loads the central bank rates; otherwise it packs the given ones as
        /// {USD, EURO}. The returned amount is the stored TUTAR of the matched rows, summed and
        /// rounded to 2 places.
        /// </summary>
        private double GetSatisFaturaTutarHesapla(COMPLEX_FLITRE_FATURA_KAYIT data)
        {
            try
            {
                double[] kurlar = null;
                if (data.KUR_EURO == 0 && data.KUR_USD == 0)
                {
                    kurlar = new MerkezBankasiKurlariBL(LsSession).merkezBankasiKurlar(null);
                }
                else
                {
                    kurlar = new double[2] { data.KUR_USD, data.KUR_EURO };
                }

                CUSTOM_FATURA_LIST[] siparisListesi = GetCustomEntities<CUSTOM_FATURA_LIST>
                       (
                         new CreaParameter("LS_FIRMA_ID", LsSession.LS_FIRMA_ID)
                       )
                       .Where(x => x.CARI_HESAP_ID == data.CARI_HESAP_ID && x.FATURA_GRUP_ID == data.GRUP_ID && x.GRUP_KODU == data.GRUP_KODU && x.GRUP_TARIHI == data.GRUP_TARIH_HAFTA && data.GRUP_SIPARIS == (data.GRUP_KODU == 0 ? data.GRUP_SIPARIS : x.SIPARIS_ID)).ToArray();


                var toplam = siparisListesi.Sum(x => x.TUTAR);

                // Math.Round without a MidpointRounding mode rounds halves to even, as does every
                // Math.Round call in this file. For example, 0.125 becomes 0.12 and 0.375 becomes
                // 0.38.
                return toplam == null ? 0 : Math.Round((double)toplam, 2);
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Fatura listesi oluşturulamadı !!!", true);
            }
        }

        /// <summary>
        /// ISO-style week number: weeks start on Monday, and week 1 is the first week with at least
        /// four days in the new year. For example, 2021-01-01 (a Friday) falls in week 53 of 2020,
        /// and 2024-12-30 (a Monday) in week 1 of 2025.
        /// </summary>
        private int yilinHaftasiniBul(DateTime d)
        {
            // Only the week number is returned, not its year, so a group date built from it, such
            // as "1" for 2024-12-30, does not say which year's week 1 it is.
            return System.Globalization.ISOWeek.GetWeekOfYear(d);
        }

        /// <summary>
        /// Recomputes the amounts of one SATIS_FATURA row. For each charged detail row it derives a
        /// unit price, quantity and amount, converts them into the invoice currency and writes them
        /// to SATIS_FATURA_ALT. It then writes the row's TUTAR, KDV_TOPLAM and GENEL_TOPLAM.
        /// </summary>
        private void satisFaturaTutarHesaplaESKI(int satisFaturaID, int paraBirimiID, int siparisID, int siparisAltID, double usdKur, double euroKur)
        {
            try
            {
                // Receiver count of the given active order sub-row. When that row is missing the
                // scalar is null and the int cast below throws.
                object orjinalAliciSayisi = Db.ExecuteScaler("SELECT SIPA.ALICI_SAYISI FROM SIPARIS_ALT AS SIPA WHERE SIPA.SIPARIS_ID = @SIPARIS_ID AND SIPA.ID = @ID \r\n                    AND SIPA.IPTAL_TARIHI IS NULL", new CreaParameter("SIPARIS_ID", siparisID), new CreaParameter("ID", siparisAltID));

                int alici_sayi = (int)orjinalAliciSayisi;

                double tutar = 0, kdv_tutar = 0, k_tutar = 0, toplam_tutar = 0, birim_ucret = 0;
                double alici_miktar = 0;
                // Total load of all active receivers of the order; with no rows SUM gives DBNull,
                // which becomes 0.
                object aliciYuklemeToplamMiktarlar = Db.ExecuteScaler("SELECT SUM(SAL.YUKLEME_MIKTAR) FROM SIPARIS_ALICI AS SAL WHERE SAL.SIPARIS_ID = @SIPARIS_ID AND SAL.IPTAL_TARIHI IS NULL", new CreaParameter("SIPARIS_ID", siparisID));
                double aliciToplamMiktar = aliciYuklemeToplamMiktarlar == DBNull.Value ? 0 : (double)aliciYuklemeToplamMiktarlar;
                object aliciSayisi = Db.ExecuteScaler("SELECT COUNT(1) FROM SIPARIS_ALT AS SIPA WHERE SIPA.SIPARIS_ID = @SIPARIS_ID \r\n                    AND SIPA.IPTAL_TARIHI IS NULL", new CreaParameter("SIPARIS_ID", siparisID));
                // True when the order has more than one active sub-row; this only affects the
                // below-minimum branch for MIKTAR items.
                Boolean birlesikYuk = (int)aliciSayisi > 1 ? true : false;

                // Only detail rows with UCRETLENDIRMA other than 0 are priced.
                satisFaturaAltDB[] altListesi = GetSatisFaturaAltListESKI(satisFaturaID, true);

                foreach (var a in altListesi)
                {
                    // parsiyelalıcısayısı varsa
                    if (a.PARSIYEL_ALICI_SAYI != 0)
                    {
                        // Each receiver beyond PARSIYEL_ALICI_SAYI costs PARSIYEL_TUTAR. For
                        // MIKTAR items the extra cost starts the amount; for other items it is
                        // added to the unit price. For example, with 4 receivers, a limit of 2,
                        // 100 per extra receiver and a charge of 500: MIKTAR starts at an amount
                        // of 200 with unit 500, and other items get unit 700.
                        if (a.CARPAN == "MIKTAR")
                        {
                            if (alici_sayi > a.PARSIYEL_ALICI_SAYI)
                            {
                                tutar = a.PARSIYEL_TUTAR * (alici_sayi - a.PARSIYEL_ALICI_SAYI);
                                birim_ucret = a.UCRETLENDIRME;
                            }
                            else
                                birim_ucret = a.UCRETLENDIRME;
                        }
                        else
                        {
                            if (alici_sayi > a.PARSIYEL_ALICI_SAYI)
                                birim_ucret = a.PARSIYEL_TUTAR * (alici_sayi - a.PARSIYEL_ALICI_SAYI) + a.UCRETLENDIRME;
                            else
                                birim_ucret = a.UCRETLENDIRME;
                        }
                    }
                    else
                        birim_ucret = a.UCRETLENDIRME;


                    // k_tutar is the unit price stored as FATURA_BIRIM_UCRET; only the percentage
                    // branch changes it.
                    k_tutar = birim_ucret;
                    // MIKTAR items are priced per 1000 units of load. For example, a load of 24000
                    // at 50 costs 24000 × 50 / 1000 = 1200. The actual load is charged when the
                    // receivers' total is strictly above the minimum minus the tolerance; for
                    // example, a minimum of 20000 with a tolerance of 500 charges a total of 19800
                    // but not one of 19500.
                    if (a.CARPAN == "MIKTAR")
                    {
                        if (aliciToplamMiktar > a.CARPAN_ALT_MIKTAR - a.CARPAN_TOLERANS)
                        {
                            tutar += a.YUK_MIKTAR * ((birim_ucret) / 1000);
                            alici_miktar = a.YUK_MIKTAR;
                        }
                        else if (a.CARPAN_YUZDE > 0)
                        {
                            // Below the minimum, with a surcharge percentage set, the unit price
                            // rises; for example, 50 with 10 gives 55, and the actual load is
                            // charged at 55 per 1000.
                            k_tutar = (birim_ucret) * a.CARPAN_YUZDE / 100 + birim_ucret;
                            tutar += a.YUK_MIKTAR * (k_tutar / 1000);
                            alici_miktar = a.YUK_MIKTAR;
                        }
                        else
                        {
                            // Below the minimum with no surcharge, a single-sub-row order is
                            // charged for the full minimum quantity.
                            if (!birlesikYuk)
                            {
                                tutar += a.CARPAN_ALT_MIKTAR * ((birim_ucret) / 1000);
                                alici_miktar = a.CARPAN_ALT_MIKTAR;
                            }
                            else
                            {
                                // Multi-sub-row orders follow CARPAN_ALT_SIPARIS. YOK charges the
                                // row's own load. FARK adds the shortfall to the own load; for
                                // example, a minimum of 20000, a total of 15000 and an own load of
                                // 6000 gives 11000. TUMU charges the full minimum. Any other value
                                // adds nothing, and alici_miktar keeps the value from the previous
                                // detail row, because it is not reset between rows.
                                if (a.CARPAN_ALT_SIPARIS == "YOK")
                                {
                                    tutar += a.YUK_MIKTAR * ((birim_ucret) / 1000);
                                    alici_miktar = a.YUK_MIKTAR;
                                }
                                else if (a.CARPAN_ALT_SIPARIS == "FARK")
                                {
                                    tutar += (a.CARPAN_ALT_MIKTAR - aliciToplamMiktar + a.YUK_MIKTAR) * ((birim_ucret) / 1000);
                                    alici_miktar = a.CARPAN_ALT_MIKTAR - aliciToplamMiktar + a.YUK_MIKTAR;
                                }
                                else if (a.CARPAN_ALT_SIPARIS == "TUMU")
                                {
                                    tutar += a.CARPAN_ALT_MIKTAR * ((birim_ucret) / 1000);
                                    alici_miktar = a.CARPAN_ALT_MIKTAR;
                                }
                            }
                        }
                    }
                    else if (a.CARPAN == "ADET")
                    {
                        // ADET replaces any receiver-based amount with the unit price and a
                        // quantity of 1. Other CARPAN values keep the amount from the receiver
                        // step, or 0.
                        tutar = birim_ucret;
                        alici_miktar = 1;
                    }
                    // Converts when the detail row's currency differs from the invoice's (1 TL, 2
                    // USD, 3 EURO, as mapped when rows are read). The rates are TL per unit. For
                    // example, a USD invoice with a EURO line of 100 at EURO 35 and USD 32 gives
                    // 100 × 35 / 32 = 109.375. A zero rate in a division gives infinity or NaN
                    // rather than an exception.
                    if (paraBirimiID != a.paraBirimiId)
                    {
                        if (paraBirimiID == 1)
                        {
                            if (a.paraBirimiId == 2)
                            {
                                tutar = tutar * usdKur;
                                k_tutar = k_tutar * usdKur;
                            }
                            else if (a.paraBirimiId == 3)
                            {
                                tutar = tutar * euroKur;
                                k_tutar = k_tutar * euroKur;
                            }
                        }
                        else if (paraBirimiID == 2)
                        {
                            if (a.paraBirimiId == 1)
                            {
                                tutar = tutar / usdKur;
                                k_tutar = k_tutar / usdKur;
                            }
                            else if (a.paraBirimiId == 3)
                            {
                                tutar = (tutar * euroKur) / usdKur;
                                k_tutar = (k_tutar * euroKur) / usdKur;
                            }
                        }
                        else if (paraBirimiID == 3)
                        {
                            if (a.paraBirimiId == 1)
                            {
                                tutar = tutar / euroKur;
                                k_tutar = k_tutar / euroKur;
                            }
                            else if (a.paraBirimiId == 2)
                            {
                                tutar = (tutar * usdKur) / euroKur;
                                k_tutar = (k_tutar * usdKur) / euroKur;
                            }
                        }
                    }

                    // Each detail row's values are stored rounded to 2 places, while the totals
                    // below add up the unrounded amounts.
                    CreaParameter idParam = new CreaParameter("@ID", a.id);
                    CreaParameter tutarParam = new CreaParameter("@FATURA_TUTAR", Math.Round(tutar, 2));
                    CreaParameter birimUcretParam = new CreaParameter("@FATURA_BIRIM_UCRET", Math.Round(k_tutar, 2));
                    CreaParameter miktarParam = new CreaParameter("@FATURA_MIKTAR", Math.Round(alici_miktar, 2));
                    Db.ExecuteNonQuery("update SATIS_FATURA_ALT set FATURA_TUTAR=@FATURA_TUTAR, FATURA_BIRIM_UCRET=@FATURA_BIRIM_UCRET, FATURA_MIKTAR=@FATURA_MIKTAR where ID=@ID",
                                                idParam, tutarParam, birimUcretParam, miktarParam);

                    // KDV is computed per row from the unrounded amount; for example, 1200 at 20
                    // adds 240. Resetting tutar to 0 is needed because the MIKTAR branches add to
                    // it with +=.
                    toplam_tutar += tutar;
                    kdv_tutar += (tutar * a.KDV) / 100;
                    tutar = 0;
                }

                CreaParameter faturaKayitIdParam = new CreaParameter("@ID", satisFaturaID);
                CreaParameter faturaTutarParam = new CreaParameter("@TUTAR", toplam_tutar);
                CreaParameter faturaTutarKDVParam = new CreaParameter("@KDV_TOPLAM", kdv_tutar);
                // GENEL_TOPLAM is TUTAR plus KDV_TOPLAM, stored unrounded.
                CreaParameter faturaGenelToplam = new CreaParameter("@GENEL_TOPLAM", (toplam_tutar + kdv_tutar));
                Db.ExecuteNonQuery("update SATIS_FATURA set TUTAR=@TUTAR, KDV_TOPLAM=@KDV_TOPLAM, GENEL_TOPLAM=@GENEL_TOPLAM where ID=@ID", faturaKayitIdParam, faturaTutarParam, faturaTutarKDVParam, faturaGenelToplam);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        /// <summary>
        /// Reads the active SATIS_FATURA rows of the firm, each optionally narrowed by id, header
        /// id or order id, and derives each row's group code, group order and group date. Per row
        /// it can then attach its detail rows, recompute amounts in the database and attach order
        /// data. The returned totals are the ones read before any recomputation.
        /// </summary>
        private satisFaturaDB[] GetSatisFaturaListESKI(int? satisfaturaId, int? satisFaturaSonId, Boolean siparislerOlsunMu, int? siparisId, bool tutar, bool faturaAlt)
        {
            try
            {
                CreaParameter lsFirmaIdParam = new CreaParameter("LS_FIRMA_ID", LsSession.LS_FIRMA_ID);

                // Each optional filter adds its clause only when it has a value. When the group
                // function returns ORDER, FATURA_GRUP becomes "Sipariş Order: n" and
                // FATURA_GRUP_ID becomes that order number.
                System.Data.Common.DbDataReader reader = Db.GetDataReader(string.Format(@"select ID, SIPARIS_ID, dbo.fnFirmaAdiBul(CARI_HESAP) as CARI_HESAP, FATURA_PARA_CINSI,
                                                                dbo.fnKaliteDokumanAdiBulID(DOKUMAN_ID) as DOKUMAN, DOKUMAN_ID, 
                                                                case when dbo.fnSatisFaturaGrup(FATURA_GRUP_ID) = 'ORDER' then 'Sipariş Order: ' + CONVERT(NVARCHAR(50) ,ISNULL(dbo.fnSiparisOrder(SIPARIS_ID),0)) else dbo.fnSatisFaturaGrup(FATURA_GRUP_ID) end as FATURA_GRUP, FATURA_TARIH,
                                                                FATURA_SERI, FATURA_SIRA, KUR_USD, KUR_EURO, ACIKLAMA, TUTAR, KDV_TOPLAM, GENEL_TOPLAM, dbo.fnSatisFaturaYaziylaDil(SATIS_FATURA_KAYIT_ID) as YAZIYLA_DIL, 
                                                                FATURA_UNVAN, FATURA_VERGI_DAIRE, FATURA_VERGI_NO, FATURA_ADRES, SATIS_FATURA_KAYIT_ID, 
                                                                case when dbo.fnSatisFaturaGrup(FATURA_GRUP_ID) = 'ORDER' then dbo.fnSiparisOrder(SIPARIS_ID) else FATURA_GRUP_ID end as FATURA_GRUP_ID, CARI_HESAP as CARI_HESAP_ID, YUKLEME,  
                                                                SATIS_FATURA_SON_ID, TAHLIYE, YUKLEME_TARIHI, TAHLIYE_TARIHI, TETIKLEYICI, 
                                                                (select TARIHE_GORE_GRUP from SATIS_FATURA_KAYIT where ID = SATIS_FATURA_KAYIT_ID) as TARIHE_GORE_GRUP, GRUP_TURU, CARI_HESAP_TURU, GRUP_TARIHI, SIPARIS_ALT_ID, FATURA_TUR, 
                                                                dbo.fnSatisFaturaTurAdiBul(FATURA_TUR) as FATURA_TUR_ADI,
                                                                (SELECT TANKCONTAINER_NO FROM SIPARIS AS SIP WHERE SIP.ID = SATIS_FATURA.SIPARIS_ID) AS TANKCONTAINER_NO,
                                                                (select FATURA_TARIHI from SATIS_FATURA_KAYIT where ID = SATIS_FATURA_KAYIT_ID) as FATURA_TARIH_SECENEK
                                                                from SATIS_FATURA  
                                                                where LS_FIRMA_ID=@LS_FIRMA_ID  AND IPTAL_TARIHI IS NULL {0} {1} {2}",
                                        satisfaturaId.HasValue ? "AND ID=" + satisfaturaId.ToString() : "", satisFaturaSonId.HasValue ? "and SATIS_FATURA_SON_ID = " + satisFaturaSonId.ToString() : "", siparisId.HasValue ? "and SIPARIS_ID = " + siparisId.ToString() : ""
                                        ), lsFirmaIdParam);

                List<satisFaturaDB> list = new List<satisFaturaDB>();

                while (reader.Read())
                {
                    satisFaturaDB obj = new satisFaturaDB();

                    // These four columns are cast without a DBNull check, so a null value in any
                    // of them throws and fails the whole read.
                    obj.ID = (int)reader["ID"];
                    obj.SIPARIS = (int)reader["SIPARIS_ID"];
                    obj.SIPARIS_ALT_ID = (int)reader["SIPARIS_ALT_ID"];
                    obj.CARI_HESAP = reader["CARI_HESAP"] == DBNull.Value ? "" : (string)reader["CARI_HESAP"];
                    // Currency id 1 maps to TL, 2 to USD and 3 to EURO; any other id, or null,
                    // maps to an empty string.
                    obj.PARA_CINSI = reader["FATURA_PARA_CINSI"] == DBNull.Value ? "" : (int)reader["FATURA_PARA_CINSI"] == 1 ? "TL" : ((int)reader["FATURA_PARA_CINSI"] == 2 ? "USD" : ((int)reader["FATURA_PARA_CINSI"] == 3 ? "EURO" : ""));
                    obj.DOKUMAN = reader["DOKUMAN"] == DBNull.Value ? "" : (string)reader["DOKUMAN"];
                    obj.DOKUMAN_ID = (int)reader["DOKUMAN_ID"];
                    obj.YAZIYLA_DIL = reader["YAZIYLA_DIL"] == DBNull.Value ? "" : (string)reader["YAZIYLA_DIL"];
                    obj.FATURA_GRUP = reader["FATURA_GRUP"] == DBNull.Value ? "" : (string)reader["FATURA_GRUP"];
                    // A null invoice date becomes 9999-01-01.
                    obj.FATURA_TARIH = reader["FATURA_TARIH"] == DBNull.Value ? Convert.ToDateTime("9999-01-01") : (DateTime)reader["FATURA_TARIH"];
                    obj.SERI = reader["FATURA_SERI"] == DBNull.Value ? "" : (string)reader["FATURA_SERI"];
                    obj.SIRA = reader["FATURA_SIRA"] == DBNull.Value ? "" : (string)reader["FATURA_SIRA"];
                    obj.KUR_USD = reader["KUR_USD"] == DBNull.Value ? 0 : (double)reader["KUR_USD"];
                    obj.KUR_EURO = reader["KUR_EURO"] == DBNull.Value ? 0 : (double)reader["KUR_EURO"];
                    obj.ACIKLAMA = reader["ACIKLAMA"] == DBNull.Value ? "" : (string)reader["ACIKLAMA"];
                    obj.TUTAR = reader["TUTAR"] == DBNull.Value ? 0 : (double)reader["TUTAR"];
                    obj.KDV_TOPLAM = reader["KDV_TOPLAM"] == DBNull.Value ? 0 : (double)reader["KDV_TOPLAM"];
                    obj.GENEL_TOPLAM = reader["GENEL_TOPLAM"] == DBNull.Value ? 0 : (double)reader["GENEL_TOPLAM"];
                    obj.FATURA_UNVAN = reader["FATURA_UNVAN"] == DBNull.Value ? "" : (string)reader["FATURA_UNVAN"];
                    obj.FATURA_VERGI_DAIRE = reader["FATURA_VERGI_DAIRE"] == DBNull.Value ? "" : (string)reader["FATURA_VERGI_DAIRE"];
                    obj.FATURA_VERGI_NO = reader["FATURA_VERGI_NO"] == DBNull.Value ? "" : (string)reader["FATURA_VERGI_NO"];
                    obj.FATURA_ADRES = reader["FATURA_ADRES"] == DBNull.Value ? "" : (string)reader["FATURA_ADRES"];
                    obj.FATURA_KAYIT_ID = reader["SATIS_FATURA_KAYIT_ID"] == DBNull.Value ? 0 : (int)reader["SATIS_FATURA_KAYIT_ID"];
                    obj.YUKLEME = reader["YUKLEME"] == DBNull.Value ? 0 : (int)reader["YUKLEME"];
                    obj.TAHLIYE = reader["TAHLIYE"] == DBNull.Value ? 0 : (int)reader["TAHLIYE"];
                    obj.SATIS_FATURA_SON_ID = reader["SATIS_FATURA_SON_ID"] == DBNull.Value ? 0 : (int)reader["SATIS_FATURA_SON_ID"];
                    obj.CARI_HESAP_TURU = reader["CARI_HESAP_TURU"] == DBNull.Value ? 0 : (int)reader["CARI_HESAP_TURU"];
                    obj.GRUP_TURU = reader["GRUP_TURU"] == DBNull.Value ? 0 : (int)reader["GRUP_TURU"];
                    obj.FATURA_TUR = reader["FATURA_TUR"] == DBNull.Value ? 0 : (int)reader["FATURA_TUR"];
                    obj.FATURA_TUR_ADI = reader["FATURA_TUR_ADI"] == DBNull.Value ? "" : (string)reader["FATURA_TUR_ADI"];
                    obj.cariHesapId = reader["CARI_HESAP_ID"] == DBNull.Value ? 0 : (int)reader["CARI_HESAP_ID"];
                    obj.grupId = reader["FATURA_GRUP_ID"] == DBNull.Value ? 0 : (int)reader["FATURA_GRUP_ID"];
                    obj.paraBirimiId = reader["FATURA_PARA_CINSI"] == DBNull.Value ? 0 : (int)reader["FATURA_PARA_CINSI"];
                    obj.TANKCONTAINER_NO = reader["TANKCONTAINER_NO"] == DBNull.Value ? "" : (string)reader["TANKCONTAINER_NO"];
                    obj.FATURA_TARIHI_SECENEK = reader["FATURA_TARIH_SECENEK"] == DBNull.Value ? "" : (string)reader["FATURA_TARIH_SECENEK"];

                    //Grup order ise grup kod 0 yapılır.
                    obj.grupKod = obj.FATURA_GRUP == "Yok" ? obj.FATURA_KAYIT_ID : 0;
                    // Rows in group "Yok" get their record id as group code and their order as
                    // group order. For example, record 7 with order 120 gives 7 and 120. Every
                    // other row gets 0 and 0, so the whole group is taken together.
                    obj.grupSiparis = obj.grupKod == 0 ? 0 : obj.SIPARIS;

                    // Must run after the group code line above, because this line replaces the
                    // "Yok" text that the group code line tests.
                    obj.FATURA_GRUP = obj.FATURA_GRUP == "Yok" ? "Sipariş Ref: " + obj.SIPARIS.ToString() : obj.FATURA_GRUP;

                    // A stored GRUP_TARIHI wins. Otherwise TARIHE_GORE_GRUP decides: 0 gives an
                    // empty string, 1 gives the day (dd.MM.yyyy), and 2 gives the week number. The
                    // date used is the loading or unloading date, chosen by TETIKLEYICI. Other
                    // values leave grupTarih unset. A null TARIHE_GORE_GRUP or TETIKLEYICI makes
                    // its cast throw.
                    if (reader["GRUP_TARIHI"] == DBNull.Value)
                    {
                        if ((int)reader["TARIHE_GORE_GRUP"] == 0)
                        {
                            obj.grupTarih = "";
                        }
                        else if ((int)reader["TARIHE_GORE_GRUP"] == 1)
                        {
                            if ((string)reader["TETIKLEYICI"] == "YUKLEME_MIKTAR")
                            {
                                obj.grupTarih = reader["YUKLEME_TARIHI"] == DBNull.Value ? "YUKLEME TARIH YOK" : Convert.ToDateTime(reader["YUKLEME_TARIHI"]).ToString("dd.MM.yyyy");
                            }
                            else if ((string)reader["TETIKLEYICI"] == "TAHLIYE_MIKTAR")
                            {
                                obj.grupTarih = reader["TAHLIYE_TARIHI"] == DBNull.Value ? "TAHLIYE TARIHI YOK" : Convert.ToDateTime(reader["TAHLIYE_TARIHI"]).ToString("dd.MM.yyyy");
                            }
                        }
                        else if ((int)reader["TARIHE_GORE_GRUP"] == 2)
                        {
                            if ((string)reader["TETIKLEYICI"] == "YUKLEME_MIKTAR")
                            {
                                // A missing date gives a fixed text instead of a number, so such
                                // rows group together under that text.
                                obj.grupTarih = reader["YUKLEME_TARIHI"] == DBNull.Value ? "YUKLEME TARIH YOK" : (yilinHaftasiniBul(Convert.ToDateTime(reader["YUKLEME_TARIHI"]))).ToString();
                            }
                            else if ((string)reader["TETIKLEYICI"] == "TAHLIYE_MIKTAR")
                            {
                                obj.grupTarih = reader["TAHLIYE_TARIHI"] == DBNull.Value ? "TAHLIYE TARIHI YOK" : (yilinHaftasiniBul(Convert.ToDateTime(reader["TAHLIYE_TARIHI"]))).ToString();
                            }
                        }
                    }
                    else
                    {
                        obj.grupTarih = (string)reader["GRUP_TARIHI"];
                    }


                    list.Add(obj);
                }

                // The reader and connection are closed before the loop below sends further
                // commands through Db.
                reader.Close();
                Db.CloseConnection();

                // Rates are fetched once for all rows; [0] is passed on as USD and [1] as EURO.
                double[] kurlar = new MerkezBankasiKurlariBL(LsSession).merkezBankasiKurlar(null);

                foreach (var d in list)
                {
                    if (faturaAlt == true)
                    {
                        // Passes false, so detail rows with UCRETLENDIRMA 0 are included here as
                        // well.
                        d.SATIS_FATURA_ALT = GetSatisFaturaAltListESKI(d.ID, false);
                    }

                    if(tutar == true)
                    {
                        // Writes the new amounts to the database only; d keeps the totals read
                        // above.
                        satisFaturaTutarHesaplaESKI(d.ID, d.paraBirimiId, d.SIPARIS, d.SIPARIS_ALT_ID, kurlar[0], kurlar[1]);
                    }

                    // One order query per row. An order with no result, no receivers or no
                    // sub-rows makes its [0] index throw. Dates come from the first receiver and
                    // the first sub-row.
                    SIPARIS_DB siparisInf = new SiparisBL(LsSession).Get_Siparisler(new SiparisFilter(d.SIPARIS, false, true)).ToList()[0];

                    if (siparislerOlsunMu)
                    {
                        d.SIPARIS_DB = siparisInf;
                    }

                    d.SIPARIS_TARIHI = siparisInf.SIPARIS_TARIHI;
                    d.YUKLEME_TARIHI = siparisInf.SiparisAlicilari[0].YUKLEME_TARIH;
                    d.TAHLIYE_TARIHI = siparisInf.SiparisAlicilari[0].TAHLIYE_TARIH;
                    d.TERMINAL_VARIS_TARIHI = siparisInf.SiparisAlt[0].TERMINAL_VARIS_TARIHI;
                }

                return list.ToArray();
            }
            catch (Exception ex)
            {
                // The connection is closed on failure as well, before the error is wrapped.
                Db.CloseConnection();
                throw CreateException(ex, EHataTipi.Goster, "Fatura listesi gönderilemedi !!!", true);
            }
        }

        /// <summary>
        /// Reads the active detail rows of one SATIS_FATURA row; ucretlendirme true keeps only rows
        /// with UCRETLENDIRMA other than 0. CARPAN comes back as the name that the pricing code
        /// compares with MIKTAR and ADET, and carpanId holds the raw column. BIRIM_UCRET and
        /// BIRIM_UCRET_KUR come from the template the row points to.
        /// </summary>
        public satisFaturaAltDB[] GetSatisFaturaAltListESKI(int satisFaturaID, Boolean ucretlendirme)
        {
            try
            {
                CreaParameter faturaIdParam = new CreaParameter("SATIS_FATURA_ID", satisFaturaID);

                var reader = Db.GetDataReader(string.Format(@"
                    select ID, SABLON_ADI, FATURA_ACIKLAMA, UCRETLENDIRMA, KDV, PARA_CINSI, FATURA_TUTAR, dbo.fnSatisFaturaSablonCarpan(CARPAN) as CARPAN, 
                    CARPAN_ALT_MIKTAR, CARPAN_TOLERANS, dbo.fnMuhasebeHesapKoduBul(HESAP_KODU) as HESAP_KODU, YUK_MIKTAR, EKIPMAN_ISTIAP_HADDI, 
                    PARSIYEL_ALICI_SAYI, PARSIYEL_TUTAR, CARPAN as carpanId, CARPAN_YUZDE, SABLON_ID, 
                    FATURA_BIRIM_UCRET, FATURA_MIKTAR, HESAP_KODU as HESAP_KODU_ID, CARPAN_ALT_SIPARIS,
                    (SELECT SFS.UCRETLENDIRME FROM SATIS_FATURA_SABLON AS SFS WHERE SFS.ID = SATIS_FATURA_ALT.SABLON_ID) AS BIRIM_UCRET,
                    (SELECT SFS.PARA_CINSI FROM SATIS_FATURA_SABLON AS SFS WHERE SFS.ID = SATIS_FATURA_ALT.SABLON_ID) AS BIRIM_UCRET_KUR
                    from SATIS_FATURA_ALT where IPTAL_TARIHI IS NULL AND SATIS_FATURA_ID=@SATIS_FATURA_ID {0}", ucretlendirme ? "AND UCRETLENDIRMA <> 0" : ""),
                    faturaIdParam);



                List<satisFaturaAltDB> list = new List<satisFaturaAltDB>();

                while (reader.Read())
                {
                    satisFaturaAltDB obj = new satisFaturaAltDB();

                    obj.SABLON_ADI = reader["SABLON_ADI"] == DBNull.Value ? "" : (string)reader["SABLON_ADI"];
                    obj.SABLON_ID = reader["SABLON_ID"] == DBNull.Value ? 0 : (int)reader["SABLON_ID"];
                    obj.FATURA_ACIKLAMA = reader["FATURA_ACIKLAMA"] == DBNull.Value ? "" : (string)reader["FATURA_ACIKLAMA"];
                    // Cast without a DBNull check; a null charge throws.
                    obj.UCRETLENDIRME = (double)reader["UCRETLENDIRMA"];
                    obj.KDV = reader["KDV"] == DBNull.Value ? 0 : (int)reader["KDV"];
                    obj.FATURA_TUTAR = reader["FATURA_TUTAR"] == DBNull.Value ? 0 : (double)reader["FATURA_TUTAR"];
                    obj.PARA_CINSI = reader["PARA_CINSI"] == DBNull.Value ? "" : (int)reader["PARA_CINSI"] == 1 ? "TL" : ((int)reader["PARA_CINSI"] == 2 ? "USD" : ((int)reader["PARA_CINSI"] == 3 ? "EURO" : ""));
                    obj.CARPAN = reader["CARPAN"] == DBNull.Value ? "" : (string)reader["CARPAN"];
                    obj.CARPAN_ALT_MIKTAR = reader["CARPAN_ALT_MIKTAR"] == DBNull.Value ? 0 : (double)reader["CARPAN_ALT_MIKTAR"];
                    obj.CARPAN_TOLERANS = reader["CARPAN_TOLERANS"] == DBNull.Value ? 0 : (double)reader["CARPAN_TOLERANS"];
                    obj.CARPAN_YUZDE = reader["CARPAN_YUZDE"] == DBNull.Value ? 0 : (double)reader["CARPAN_YUZDE"];
                    obj.MUHASEBE_HESAP_KODU = reader["HESAP_KODU"] == DBNull.Value ? "" : (string)reader["HESAP_KODU"];
                    obj.YUK_MIKTAR = reader["YUK_MIKTAR"] == DBNull.Value ? 0 : (double)reader["YUK_MIKTAR"];
                    obj.EKIPMAN_ISTIAP_HADDI = reader["EKIPMAN_ISTIAP_HADDI"] == DBNull.Value ? 0 : (int)reader["EKIPMAN_ISTIAP_HADDI"];
                    obj.PARSIYEL_ALICI_SAYI = reader["PARSIYEL_ALICI_SAYI"] == DBNull.Value ? 0 : (int)reader["PARSIYEL_ALICI_SAYI"];
                    obj.PARSIYEL_TUTAR = reader["PARSIYEL_TUTAR"] == DBNull.Value ? 0 : (double)reader["PARSIYEL_TUTAR"];
                    obj.FATURA_BIRIM_UCRET = reader["FATURA_BIRIM_UCRET"] == DBNull.Value ? 0 : (double)reader["FATURA_BIRIM_UCRET"];
                    obj.FATURA_MIKTAR = reader["FATURA_MIKTAR"] == DBNull.Value ? 0 : (double)reader["FATURA_MIKTAR"];
                    obj.hesapKoduId = reader["HESAP_KODU_ID"] == DBNull.Value ? 0 : (int)reader["HESAP_KODU_ID"];
                    obj.CARPAN_ALT_SIPARIS = reader["CARPAN_ALT_SIPARIS"] == DBNull.Value ? "" : (string)reader["CARPAN_ALT_SIPARIS"];
                    obj.BIRIM_UCRET = reader["BIRIM_UCRET"] == DBNull.Value ? 0 : (double)reader["BIRIM_UCRET"];
                    obj.BIRIM_UCRET_KUR = reader["BIRIM_UCRET_KUR"] == DBNull.Value ? 0 : (int)reader["BIRIM_UCRET_KUR"];
                    obj.id = (int)reader["ID"];
                    obj.carpanId = reader["carpanId"] == DBNull.Value ? 0 : (int)reader["carpanId"];
                    // paraBirimiId keeps the raw currency id that the conversion code compares,
                    // while PARA_CINSI holds its display name.
                    obj.paraBirimiId = reader["PARA_CINSI"] == DBNull.Value ? 0 : (int)reader["PARA_CINSI"];

                    list.Add(obj);
                }

                // Closes the reader and the connection, so each call opens and ends its own read.
                reader.Close();
                Db.CloseConnection();

                return list.ToArray();
            }
            catch (Exception)
            {
                // Closes the connection and rethrows the same exception unchanged, without
                // wrapping it.
                Db.CloseConnection();
                throw;
            }
        }

        #endregion
    }
}
