/*
 * Holds and checks the settings for a loopback HTTPS Client Portal Gateway and builds the
 * HttpClient used to reach it. CreateClient validates first, then turns off redirects and proxies.
 * When a certificate hash is given, it pins the server certificate to that hash.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelviTor.Execution;

public sealed record IbkrGatewayOptions(
    Uri BaseUri,
    BrokerEnvironment Environment,
    string AccountId,
    string? CertificateSha256 = null)
{
    internal void Validate()
    {
        // Requires an absolute https URL on loopback whose path is exactly /v1/api/, with no user
        // info, query or fragment; a path of /v1/api without the trailing slash fails.
        if (BaseUri is null || !BaseUri.IsAbsoluteUri ||
            BaseUri.Scheme != Uri.UriSchemeHttps ||
            !BaseUri.IsLoopback ||
            BaseUri.AbsolutePath != "/v1/api/" ||
            BaseUri.UserInfo.Length != 0 ||
            BaseUri.Query.Length != 0 ||
            BaseUri.Fragment.Length != 0)
        {
            throw ExecutionProtocol.Error(
                "IbkrEndpoint",
                "Use an explicit HTTPS loopback Client Portal Gateway URL ending /v1/api/.");
        }
        if (!Enum.IsDefined(Environment))
        {
            throw ExecutionProtocol.Error(
                "IbkrEnvironment",
                "Select paper or live explicitly.");
        }
        ExecutionProtocol.Text(AccountId, 64);
        if (AccountId.Any(c => !char.IsAsciiLetterOrDigit(c)))
        {
            throw ExecutionProtocol.Error(
                "IbkrAccount",
                "An explicit IBKR account identifier is required.");
        }
        // Hex case is not restricted; Convert.FromHexString below accepts both upper and lower
        // case.
        if (CertificateSha256 is not null &&
            (CertificateSha256.Length != 64 ||
             CertificateSha256.Any(c => !Uri.IsHexDigit(c))))
        {
            throw ExecutionProtocol.Error(
                "IbkrCertificate",
                "The optional trusted certificate SHA-256 must contain exactly 64 hexadecimal characters.");
        }
    }

    internal HttpClient CreateClient()
    {
        Validate();
        HttpClientHandler handler = new()
        {
            AllowAutoRedirect = false,
            UseProxy = false
        };
        if (CertificateSha256 is not null)
        {
            byte[] expected = Convert.FromHexString(CertificateSha256);
            // Replaces default validation. The request must target this gateway's exact host and
            // port over https, and the certificate must be present and inside its validity dates.
            // Its SHA-256 must equal the configured hash, compared in constant time. Any SSL
            // policy error other than a missing certificate, such as an untrusted self-signed
            // chain, does not by itself fail the check.
            handler.ServerCertificateCustomValidationCallback = (
                request,
                certificate,
                _,
                errors) => request.RequestUri is { } callback &&
                callback.Scheme == Uri.UriSchemeHttps &&
                callback.IsLoopback &&
                string.Equals(callback.Authority, BaseUri.Authority, StringComparison.Ordinal) &&
                certificate is not null &&
                errors != System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable &&
                certificate.NotBefore.ToUniversalTime() <= DateTime.UtcNow &&
                certificate.NotAfter.ToUniversalTime() >= DateTime.UtcNow &&
                CryptographicOperations.FixedTimeEquals(
                    expected,
                    certificate.GetCertHash(HashAlgorithmName.SHA256));
        }
        // Requests that take longer than 20 seconds are cancelled.
        return new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }
}
