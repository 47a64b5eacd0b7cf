/*
 * Sets process-wide certificate validation through ServicePointManager.
 * AllowSelfSignedCertifications2 adds a callback that accepts certificates with no errors, or
 * whose only chain problem is an untrusted root. AllowTrustedCertifications replaces the callback
 * with one that accepts only error-free certificates. It also turns off Expect: 100-continue,
 * raises the connection limit to 1000, and adds TLS 1.0–1.2 to the enabled protocols.
 */
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace Port.Rest
{
    static class Ssl
    {
        public static void AllowSelfSignedCertifications2()
        {
            // Because this uses +=, the callback is combined with any already present, and for a
            // bool-returning delegate the last one added decides.
            ServicePointManager.ServerCertificateValidationCallback += ((object send, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors) =>
            {
                if (sslPolicyErrors == SslPolicyErrors.None) { return true; }
                if (sslPolicyErrors != SslPolicyErrors.RemoteCertificateChainErrors || chain == null) { return false; }
                // An empty ChainStatus also passes, because All returns true for no elements.
                return chain.ChainStatus.All(s => s.Status == X509ChainStatusFlags.UntrustedRoot);
            });
        }

        public static void AllowTrustedCertifications()
        {
            // Assignment replaces any earlier callback, including one added by
            // AllowSelfSignedCertifications2.
            ServicePointManager.ServerCertificateValidationCallback = ValidateCertificate;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.DefaultConnectionLimit = 1000;
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        private static bool ValidateCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
