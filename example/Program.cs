/*
 * Walks the invoicing path once, in the order it is used: customers with orders waiting, then the
 * first customer's invoice groups with current totals, then the computed invoice of the first
 * group, which is then saved. The filter built from a group carries that group's identity from the
 * listing into both GetFaturaHesapla and SaveFatura. The invoice header values are added to it
 * only just before the save.
 */
using System;
using MirolorFramework.CommonClasses;
using Ixdetec.Server.BusinessLayer.FaturaSistemi;
using Ixdetec.Server.DataClasses.FaturaSistemi;

namespace Ixdetec.Server.Example
{
    /// <summary>FaturaBL called as the server's service layer calls it, for firm 1, on the database in MIROLOR_DB.</summary>
    public static class Program
    {
        public static void Main()
        {
            FaturaBL faturaBL = new FaturaBL(new LsSession { LS_FIRMA_ID = 1, KULLANICI_ID = 1 });

            COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] cariHesaplar = faturaBL.GetSatisFaturaCariHesaplarList();
            foreach (var cari in cariHesaplar)
                Console.WriteLine("Cari hesap {0}: {1}", cari.CARI_HESAP_ID, cari.CARI_HESAP);

            // Indexing [0] throws IndexOutOfRangeException when no customer has an order waiting;
            // gruplar[0] below does the same for a customer without groups.
            COMPLEX_SATIS_FATURA_CARI_HESAP_FATURALAR[] gruplar = faturaBL.GetSatisFaturaList(cariHesaplar[0].CARI_HESAP_ID, true);
            foreach (var grup in gruplar)
                Console.WriteLine("Grup {0}: {1:0.00} {2}", grup.GRUP, grup.TUTAR, grup.PARA_CINSI);

            var ilkGrup = gruplar[0];
            var filtre = new COMPLEX_FLITRE_FATURA_KAYIT
            {
                CARI_HESAP_ID = ilkGrup.CARI_HESAP_ID,
                GRUP_ID = ilkGrup.GRUP_ID,
                GRUP_KODU = ilkGrup.GRUP_KODU,
                GRUP_SIPARIS = ilkGrup.GRUP_SIPARIS,
                GRUP_TARIH_HAFTA = ilkGrup.GRUP_TARIH_HAFTA,
                PARA_BIRIMI_ID = ilkGrup.PARA_CINSI_ID
            };

            COMPLEX_FATURA_KAYIT fatura = faturaBL.GetFaturaHesapla(filtre);
            Console.WriteLine("Fatura ({0}): tutar {1:0.00}, KDV {2:0.00}, genel toplam {3:0.00}", ilkGrup.GRUP, fatura.TUTAR, fatura.KDV_TOPLAM, fatura.GENEL_TOPLAM);
            foreach (var kalem in fatura.KALMELER)
                Console.WriteLine("  {0}: {1} x {2:0.00} = {3:0.00} {4}", kalem.ACIKLAMA, kalem.MIKTAR, kalem.BIRIM_UCRET, kalem.TUTAR, kalem.PARA_CINSI);

            // Series, number and date are set only after the invoice is computed and are needed
            // only by the save; the printed value is the id that SaveFatura returns.
            filtre.FATURA_SERI = "A";
            filtre.FATURA_SIRA = 1;
            filtre.FATURA_TARIHI = DateTime.Today;
            Console.WriteLine("Kaydedilen fatura: {0}", faturaBL.SaveFatura(filtre, fatura));
        }
    }
}
