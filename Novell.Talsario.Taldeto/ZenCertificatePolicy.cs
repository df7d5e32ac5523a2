/*
 * Certificate policy that accepts every server certificate unless validation reported an error and
 * the require-verified-certs preference is true, in which case the certificate is rejected.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace Novell.Talsario.Taldeto
{
	internal class ZenCertificatePolicy : ICertificatePolicy
	{
		public ZenCertificatePolicy()
		{
		}

		public bool CheckValidationResult(ServicePoint sp,
				X509Certificate certificate, WebRequest request,
				int error)
		{
			bool require = PreferenceManager.GetBoolean ("require-verified-certs");
			if (error != 0) {
				if (require)
					return false;
			}
			return true;
		}
	}
}
