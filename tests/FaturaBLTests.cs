/*
 * Checks FaturaBL against a database whose rows each test builds with the VeritabaniTesti helpers.
 * Siparis adds an order row for a customer and group, and Kalem adds a charge line to a row. Grup
 * builds the filter for a customer's group, and Deger returns the single value of a query. The
 * tests follow the invoice path: listing, computing, saving, cancelling and regrouping.
 */
using System;
using System.Linq;
using MirolorFramework.CommonClasses;
using MirolorFramework.IDatabase;
using Ixdetec.Server.BusinessLayer.FaturaSistemi;
using Ixdetec.Server.DataClasses.FaturaSistemi;
using Xunit;

namespace Ixdetec.Server.Tests
{
    // Row ids start at 1 in every test, and each Siparis makes its order and its row together, so a row's
    // order has the row's id.
    public class FaturaBLTests : VeritabaniTesti
    {
        [Fact]
        public void CariHesaplar_herMusteriBirKezListelenir()
        {
            Siparis(1, AYLIK);
            Siparis(1, YOK);
            // Cancelled, already invoiced, or another firm's: not waiting for this firm's invoice.
            Siparis(2, AYLIK, new { IPTAL_TARIHI = new DateTime(2026, 12, 2) });
            Siparis(2, AYLIK, new { SATIS_FATURA_SON_ID = 9 });
            Siparis(2, AYLIK, new { LS_FIRMA_ID = 2 });

            // Two orders of customer 1 still give one entry, and Assert.Single fails if any of the
            // three excluded rows of customer 2 shows up.
            var cari = Assert.Single(FaturaBL().GetSatisFaturaCariHesaplarList());
            Assert.Equal((1, "Acme Lojistik"), (cari.CARI_HESAP_ID, cari.CARI_HESAP));
        }

        [Fact]
        public void FaturaListesi_gruplarGuncelTutarlariyla()
        {
            Siparis(1, AYLIK, new { TUTAR = 100.0 });
            // 100.0 + 50.004 = 150.004, which is expected as 150.0 below.
            Siparis(1, AYLIK, new { TUTAR = 50.004 });
            Siparis(1, YOK, new { TUTAR = 70.0, FATURA_PARA_CINSI = USD });
            Siparis(1, ORDER, new { TUTAR = 30.0 });
            Siparis(2, AYLIK);

            var gruplar = FaturaBL().GetSatisFaturaList(1, true).OrderBy(g => g.GRUP_ID).ToArray();

            // The monthly rows fold into one group. The 'Yok' row becomes a group of its own,
            // named after its row id 3, with GRUP_KODU 1 and GRUP_SIPARIS 3. The ORDER row is
            // listed under GRUP_ID 500.
            Assert.Equal(new[] { "AYLIK", "Sipariş Ref: 3", "Sipariş Order: 500" }, gruplar.Select(g => g.GRUP));
            Assert.Equal(new[] { AYLIK, YOK, 500 }, gruplar.Select(g => g.GRUP_ID));
            Assert.Equal(new[] { 0, 1, 0 }, gruplar.Select(g => g.GRUP_KODU));
            Assert.Equal(new[] { 0, 3, 0 }, gruplar.Select(g => g.GRUP_SIPARIS));
            Assert.Equal(new[] { "TL", "USD", "TL" }, gruplar.Select(g => g.PARA_CINSI));
            Assert.Equal(new[] { 150.0, 70.0, 30.0 }, gruplar.Select(g => g.TUTAR));
        }

        [Fact]
        public void FaturaListesi_grupTarihiKurallari()
        {
            // Two grouping records that differ only in TARIHE_GORE_GRUP; each row below picks one
            // of them and a trigger column.
            int gunluk = Ekle("SATIS_FATURA_KAYIT", new { TARIHE_GORE_GRUP = 1 });
            int haftalik = Ekle("SATIS_FATURA_KAYIT", new { TARIHE_GORE_GRUP = 2 });
            var pazartesi = new DateTime(2026, 1, 5);
            Siparis(1, AYLIK);
            Siparis(1, AYLIK, new { SATIS_FATURA_KAYIT_ID = gunluk, TETIKLEYICI = "YUKLEME_MIKTAR", YUKLEME_TARIHI = pazartesi });
            Siparis(1, AYLIK, new { SATIS_FATURA_KAYIT_ID = gunluk, TETIKLEYICI = "YUKLEME_MIKTAR" });
            Siparis(1, AYLIK, new { SATIS_FATURA_KAYIT_ID = haftalik, TETIKLEYICI = "TAHLIYE_MIKTAR", TAHLIYE_TARIHI = pazartesi });
            Siparis(1, AYLIK, new { SATIS_FATURA_KAYIT_ID = haftalik, TETIKLEYICI = "TAHLIYE_MIKTAR" });
            Siparis(1, AYLIK, new { SATIS_FATURA_KAYIT_ID = haftalik, GRUP_TARIHI = "ELLE" });

            var tarihler = FaturaBL().GetSatisFaturaList(1, false).Select(g => g.GRUP_TARIH_HAFTA).OrderBy(t => t);

            // Read against the rows: a row without a record gives an empty string, and record 1
            // with a loading date gives the day as dd.MM.yyyy. Record 2 with an unloading date
            // gives "2". A missing date gives the YOK text of its trigger, and a stored
            // GRUP_TARIHI is listed as it stands.
            Assert.Equal(new[] { "", "05.01.2026", "2", "ELLE", "TAHLIYE TARIHI YOK", "YUKLEME TARIH YOK" }, tarihler);
        }

        [Fact]
        public void SiparislerListesi_grubunSatirlari()
        {
            int a = Siparis(1, AYLIK), b = Siparis(1, AYLIK);
            Siparis(2, AYLIK);
            int yok = Siparis(1, YOK);
            Siparis(1, YOK);
            var bl = FaturaBL();

            // Only customer 1's monthly rows, in id order; neither customer 2's row nor the 'Yok'
            // rows belong to this group.
            Assert.Equal(new int?[] { a, b }, bl.GetSatisFaturaSiparislerList(Grup(1, AYLIK)).Select(x => x.ID));
            // Under 'Yok' each order is a group of its own.
            var tekSiparis = Grup(1, YOK);
            tekSiparis.GRUP_KODU = 1;
            tekSiparis.GRUP_SIPARIS = yok;
            // The second 'Yok' row is left out, because GRUP_SIPARIS names a single row.
            Assert.Equal(new int?[] { yok }, bl.GetSatisFaturaSiparislerList(tekSiparis).Select(x => x.ID));
        }

        [Fact]
        public void AltListe_satirinKalemleri()
        {
            int satir = Siparis(1, AYLIK);
            Kalem(satir, "Navlun", 1500, TL, MIKTAR, 24, 62.5);
            Kalem(satir, "Liman", 80, USD);
            int iptal = Kalem(satir, "Eski", 10, USD);
            // The cancelled line is expected to be missing from the list.
            Deger("update SATIS_FATURA_ALT set IPTAL_TARIHI = GETDATE() where ID = @ID", iptal);

            var kalemler = FaturaBL().GetSatisFaturaAltList(satir);

            Assert.Equal(new[] { "Navlun", "Liman" }, kalemler.Select(k => k.FATURA_ACIKLAMA));
            // A line made with a multiplier keeps it (MIKTAR, id 1) with TL id 1, and its
            // BIRIM_UCRET is read back as 45.0; a line made without one is read as ADET.
            Assert.Equal(("MIKTAR", 1, "TL", 1, 45.0, 1500.0, 1), (kalemler[0].CARPAN, kalemler[0].carpanId, kalemler[0].PARA_CINSI, kalemler[0].PARA_CINSI_ID, kalemler[0].BIRIM_UCRET, kalemler[0].FATURA_TUTAR, kalemler[0].HESAP_KODU_ID));
            Assert.Equal(("ADET", "USD", 2), (kalemler[1].CARPAN, kalemler[1].PARA_CINSI, kalemler[1].PARA_CINSI_ID));
        }

        [Fact]
        public void FaturaHesapla_tekSiparis()
        {
            int satir = Siparis(1, AYLIK, new { FATURA_PARA_CINSI = EURO, KUR_EURO = 32.5, TUTAR = 100.004, KDV_TOPLAM = 20.0008, GENEL_TOPLAM = 120.0048 });
            Kalem(satir, "Navlun", 1500, TL, MIKTAR, 24, 62.5);
            // This zero-amount line is expected to be left out of the invoice lines.
            Kalem(satir, "Bekleme", 0, USD);

            var fatura = FaturaBL().GetFaturaHesapla(Grup(1, AYLIK));

            Assert.Equal((100.0, 20.0, 120.0), (fatura.TUTAR, fatura.KDV_TOPLAM, fatura.GENEL_TOPLAM));
            var kalem = Assert.Single(fatura.KALMELER);
            // The text gives the TL amount with two decimals and the row's EURO rate with four
            // decimals, because the invoice currency is EURO while the line is in TL.
            Assert.Equal("Navlun (24000 X 45) (1500.00 TL / 32.5000 EURO KUR)", kalem.ACIKLAMA);
            Assert.Equal((24.0, 62.5, 1500.0, TL, 20, 1), (kalem.MIKTAR, kalem.BIRIM_UCRET, kalem.TUTAR, kalem.PARA_CINSI_ID, kalem.KDV, kalem.MUHASEBE_HESAP_KODU));
        }

        [Fact]
        public void FaturaHesapla_grupTuru1_tekOzetSatir()
        {
            int a = Siparis(1, AYLIK, new { TUTAR = 1200.456 }), b = Siparis(1, AYLIK, new { TUTAR = 800.1 });
            Kalem(a, "Navlun", 1200.456, TL);
            Kalem(b, "Navlun", 800.1, TL);

            var kalem = Assert.Single(FaturaBL().GetFaturaHesapla(Grup(1, AYLIK)).KALMELER);

            // Two orders without GRUP_TURU fold into one summary line of quantity 1: 1200.456 +
            // 800.1 = 2000.556, which is rounded to 2000.56.
            Assert.Equal(("TAŞIMALAR ÜCRETİ TOPLAMI", 1.0, 2000.56, 2000.56), (kalem.ACIKLAMA, kalem.MIKTAR, kalem.BIRIM_UCRET, kalem.TUTAR));
            Assert.Equal(("TL", TL, 20, 1), (kalem.PARA_CINSI, kalem.PARA_CINSI_ID, kalem.KDV, kalem.MUHASEBE_HESAP_KODU));
        }

        [Fact]
        public void FaturaHesapla_grupTuru2_esitKalemlerParaCinsiyleBirlesir()
        {
            int a = Siparis(1, AYLIK, new { GRUP_TURU = 2, FATURA_PARA_CINSI = USD });
            int b = Siparis(1, AYLIK, new { GRUP_TURU = 2, FATURA_PARA_CINSI = USD });
            Kalem(a, "Navlun", 50, USD, MIKTAR, 3, 50);
            Kalem(b, "Navlun", 50, USD, MIKTAR, 2, 50);
            var bl = FaturaBL();

            var fatura = bl.GetFaturaHesapla(Grup(1, AYLIK));

            var kalem = Assert.Single(fatura.KALMELER);
            // Lines with the same description, price and currency merge: quantities 3 + 2 = 5, and
            // 5 × 50 = 250 USD. The saved line keeps the USD id.
            Assert.Equal(("Navlun", 5.0, 50.0, 250.0, "USD", USD), (kalem.ACIKLAMA, kalem.MIKTAR, kalem.BIRIM_UCRET, kalem.TUTAR, kalem.PARA_CINSI, kalem.PARA_CINSI_ID));
            int id = bl.SaveFatura(Grup(1, AYLIK), fatura);
            Assert.Equal(USD, Deger("select PARA_BIRIMI from SATIS_FATURA_SON_ALT where FATURA_SON_ID = @ID", id));
        }

        [Fact]
        public void FaturaHesapla_siparissizGrupHataVerir()
        {
            var hata = Assert.Throws<Exception>(() => FaturaBL().GetFaturaHesapla(Grup(1, AYLIK)));
            // A group without orders makes GetFaturaHesapla throw a plain Exception with this
            // message.
            Assert.Equal("Fatura Hesaplanırken Hata Oluştu !!!", hata.Message);
        }

        [Fact]
        public void SaveFatura_baslikKalemlerVeSiparisler()
        {
            Kalem(Siparis(1, AYLIK), "Navlun", 100, TL);
            Kalem(Siparis(1, AYLIK), "Navlun", 100, TL);
            var bl = FaturaBL();

            int id = bl.SaveFatura(Grup(1, AYLIK), bl.GetFaturaHesapla(Grup(1, AYLIK)));

            // Expected header: series A, number 17, TUTAR 200 from 2 × 100, GENEL_TOPLAM 240 with
            // KDV, firm 1 and user 7, all from the filter and session the helpers build.
            Assert.Equal("A 17 200 240 1 7", Deger("select concat_ws(' ', SERI, SIRA, TUTAR, GENEL_TOPLAM, LS_FIRMA_ID, KAYIT_KULLANICI_ID) from SATIS_FATURA_SON where ID = @ID", id));
            // The two equal orders fold into one saved line, and once invoiced they leave the
            // customer list empty.
            Assert.Equal(1L, Deger("select count(*) from SATIS_FATURA_SON_ALT where FATURA_SON_ID = @ID", id));
            Assert.Equal(2L, Deger("select count(*) from SATIS_FATURA where SATIS_FATURA_SON_ID = @ID and FATURA_SIRA = '17'", id));
            Assert.Empty(bl.GetSatisFaturaCariHesaplarList());
        }

        [Fact]
        public void SaveFatura_hatadaHepsiGeriAlinir()
        {
            Siparis(1, AYLIK);

            // No line array: the save fails after the header insert.
            var hata = Assert.Throws<Exception>(() => FaturaBL().SaveFatura(Grup(1, AYLIK), new COMPLEX_FATURA_KAYIT { TUTAR = 100 }));

            Assert.Equal("Fatura Kaydedilirken Hata Oluştu !!!", hata.Message);
            // No header is left behind, so the header insert was rolled back together with the
            // rest.
            Assert.Equal(0L, Deger("select count(*) from SATIS_FATURA_SON"));
        }

        [Fact]
        public void SaveFaturaIptal_siparislerTekrarListelenir()
        {
            Kalem(Siparis(1, AYLIK), "Navlun", 100, TL);
            var bl = FaturaBL();
            int id = bl.SaveFatura(Grup(1, AYLIK), bl.GetFaturaHesapla(Grup(1, AYLIK)));

            Assert.True(bl.SaveFaturaIptal(id));

            Assert.Equal(1L, Deger("select count(*) from SATIS_FATURA_SON where ID = @ID and IPTAL_TARIHI is not null", id));
            // Cancelling resets the order's invoice link to 0 and clears its series, so the
            // customer is listed again.
            Assert.Equal(1L, Deger("select count(*) from SATIS_FATURA where SATIS_FATURA_SON_ID = 0 and FATURA_SERI is null"));
            Assert.Single(bl.GetSatisFaturaCariHesaplarList());
        }

        [Fact]
        public void SaveFaturaGrup_grupTarihiniSaklar()
        {
            int satir = Siparis(1, AYLIK);

            Assert.True(FaturaBL().SaveFaturaGrup(satir, "2026-50"));

            Assert.Equal("2026-50", Assert.Single(FaturaBL().GetSatisFaturaList(1, false)).GRUP_TARIH_HAFTA);
            var ulasilamayan = new FaturaBL(new LsSession { LS_FIRMA_ID = 1 }, new MirolorDatabase("Host=localhost;Port=1;Database=ixdetec"));
            // Nothing answers on port 1, and SaveFaturaGrup is expected to return false there
            // instead of throwing.
            Assert.False(ulasilamayan.SaveFaturaGrup(satir, "2026-51"));
        }

        [Fact]
        public void MerkezBankasiKurlari_dosyadakiAlisKurlari()
        {
            // Expected in the order USD, EURO, as buying rates from the rates file that is read.
            Assert.Equal(new[] { 42.7215, 49.8934 }, FaturaBL().GetMerkezBankasiKurlar());
        }

        [Fact]
        public void AltListeEski_tumuVeyaUcretliler()
        {
            int satir = Siparis(1, AYLIK);
            Kalem(satir, "Navlun", 1500, TL, MIKTAR, 24, 62.5);
            Kalem(satir, "Bekleme", 0, USD);
            var bl = FaturaBL();

            // false returns every line, the zero-amount one included; true keeps only the charged
            // line.
            Assert.Equal(2, bl.GetSatisFaturaAltListESKI(satir, false).Length);
            var kalem = Assert.Single(bl.GetSatisFaturaAltListESKI(satir, true));
            // MUHASEBE_HESAP_KODU comes back as code text, and BIRIM_UCRET_KUR comes back as the
            // USD id.
            Assert.Equal(("Navlun", "MIKTAR", "600.01", "TL", 45.0, USD), (kalem.FATURA_ACIKLAMA, kalem.CARPAN, kalem.MUHASEBE_HESAP_KODU, kalem.PARA_CINSI, kalem.BIRIM_UCRET, kalem.BIRIM_UCRET_KUR));
        }
    }
}
