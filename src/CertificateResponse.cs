/*
 * Extends Message with a single boolean CertificateState flag.
 */
namespace Resto.Front.Api.TitanPosPlugin
{
    public class CertificateResponse : Message
    {
        public bool CertificateState { get; set; }
    }
}
