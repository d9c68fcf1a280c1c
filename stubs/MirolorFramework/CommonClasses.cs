// Stand-in for the maker's MirolorFramework (published nowhere): only what FaturaBL uses.
namespace MirolorFramework.CommonClasses
{
    /// <summary>The caller's session: the firm and the user that the business layer works for.</summary>
    public class LsSession
    {
        public int LS_FIRMA_ID { get; set; }
        public int KULLANICI_ID { get; set; }
    }

    /// <summary>How an error is to be treated by the caller; Goster: shown to the user.</summary>
    public enum EHataTipi
    {
        Goster
    }
}
