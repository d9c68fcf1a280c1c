-- Sample data for the example: firm 1, two customers, orders waiting to be invoiced with their charge lines.
insert into dbo.FIRMA (ID, FIRMA_ADI) values (1, 'Acme Lojistik'), (2, 'Beta Kimya');
insert into dbo.SATIS_FATURA_GRUP (ID, GRUP_ADI) values (1, 'AYLIK'), (2, 'Yok');
insert into dbo.SATIS_FATURA_KAYIT (ID, TARIHE_GORE_GRUP, YAZIYLA_DIL) values (1, 0, 'TURKCE');
insert into dbo.MUHASEBE_HESAP (ID, HESAP_KODU) values (1, '600.01');
insert into dbo.SATIS_FATURA_SABLON (ID, UCRETLENDIRME, PARA_CINSI) values (1, 45, 2), (2, 150, 2);

insert into dbo.SIPARIS (ID, SIPARIS_TARIHI, SIPARIS_ORDER) values
    (1, '2026-12-01', 501), (2, '2026-12-02', 502), (3, '2026-12-03', 503), (4, '2026-12-04', 504);

-- Acme: orders 1 and 2 in the monthly group (equal lines merged, GRUP_TURU 2), order 3 on its own;
-- Beta: order 4 on its own. All in USD.
insert into dbo.SATIS_FATURA (ID, LS_FIRMA_ID, SIPARIS_ID, CARI_HESAP, SATIS_FATURA_KAYIT_ID, FATURA_GRUP_ID, GRUP_TURU,
                              FATURA_PARA_CINSI, TUTAR, KDV_TOPLAM, GENEL_TOPLAM, KUR_USD, KUR_EURO) values
    (1, 1, 1, 1, 1, 1, 2, 2, 1230, 246, 1476, 42.7215, 49.8934),
    (2, 1, 2, 1, 1, 1, 2, 2, 1050, 210, 1260, 42.7215, 49.8934),
    (3, 1, 3, 1, 1, 2, 1, 2, 150, 30, 180, 42.7215, 49.8934),
    (4, 1, 4, 2, 1, 2, 1, 2, 900, 180, 1080, 42.7215, 49.8934);

-- CARPAN 1: by quantity (tons x unit price), 2: per piece.
insert into dbo.SATIS_FATURA_ALT (SATIS_FATURA_ID, SABLON_ID, FATURA_ACIKLAMA, UCRETLENDIRMA, KDV, PARA_CINSI, CARPAN, HESAP_KODU,
                                  YUK_MIKTAR, FATURA_MIKTAR, FATURA_BIRIM_UCRET, FATURA_TUTAR) values
    (1, 1, 'Navlun', 45, 20, 2, 1, 1, 24000, 24, 45, 1080),
    (1, 2, 'Liman hizmeti', 150, 20, 2, 2, 1, 24000, 1, 150, 150),
    (2, 1, 'Navlun', 45, 20, 2, 1, 1, 20000, 20, 45, 900),
    (2, 2, 'Liman hizmeti', 150, 20, 2, 2, 1, 20000, 1, 150, 150),
    (2, 2, 'Bekleme', 0, 20, 2, 2, 1, 20000, 1, 0, 0),
    (3, 2, 'Liman hizmeti', 150, 20, 2, 2, 1, 18000, 1, 150, 150),
    (4, 1, 'Navlun', 45, 20, 2, 1, 1, 20000, 20, 45, 900);
