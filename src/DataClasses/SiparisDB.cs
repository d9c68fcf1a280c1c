using System;

namespace Ixdetec.Server.DataClasses.Complex.CS.DB
{
    /// <summary>An order (SIPARIS), with its receivers and sub-orders when they are asked for.</summary>
    public class SIPARIS_DB
    {
        public DateTime SIPARIS_TARIHI { get; set; }
        public SIPARIS_ALICI_DB[] SiparisAlicilari { get; set; }
        public SIPARIS_ALT_DB[] SiparisAlt { get; set; }
    }

    public class SIPARIS_ALICI_DB
    {
        public DateTime? YUKLEME_TARIH { get; set; }
        public DateTime? TAHLIYE_TARIH { get; set; }
    }

    public class SIPARIS_ALT_DB
    {
        public DateTime? TERMINAL_VARIS_TARIHI { get; set; }
    }
}
