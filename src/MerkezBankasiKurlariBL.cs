using System;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using MirolorFramework.CommonClasses;
using MirolorFramework.BLBase;

namespace Ixdetec.Server.BusinessLayer
{
    /// <summary>
    /// The central bank's daily buying rates, read from its rates file at the address in MERKEZ_BANKASI_KUR_ADRESI
    /// (by default the bank's own): today.xml, or yyyyMM/ddMMyyyy.xml for a given day.
    /// </summary>
    public class MerkezBankasiKurlariBL : BusinessLayerBase
    {
        public MerkezBankasiKurlariBL(LsSession session)
            : base(session)
        {
        }

        /// <summary>Returns { USD, EURO }.</summary>
        public double[] merkezBankasiKurlar(DateTime? tarih)
        {
            try
            {
                string adres = Environment.GetEnvironmentVariable("MERKEZ_BANKASI_KUR_ADRESI") ?? "https://www.tcmb.gov.tr/kurlar/";
                string dosya = tarih.HasValue ? tarih.Value.ToString("yyyyMM") + "/" + tarih.Value.ToString("ddMMyyyy") + ".xml" : "today.xml";

                XDocument kurlar = XDocument.Load(adres + dosya);

                return new double[] { dovizAlis(kurlar, "USD"), dovizAlis(kurlar, "EUR") };
            }
            catch (Exception ex)
            {
                throw CreateException(ex, EHataTipi.Goster, "Merkez bankası kurları alınamadı !!!", true);
            }
        }

        private double dovizAlis(XDocument kurlar, string kod)
        {
            XElement doviz = kurlar.Root.Elements("Currency").First(c => (string)c.Attribute("Kod") == kod);
            return double.Parse(doviz.Element("ForexBuying").Value, CultureInfo.InvariantCulture);
        }
    }
}
