// Part of the CRM stand-in (see Server.cs): a self-signed certificate for the CRM host names,
// added to the current user's Root store while the stand-in runs and removed when it stops.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CrmServer;

public sealed class TrustedCertificate : IDisposable
{
  public X509Certificate2 Certificate { get; }

  private readonly X509Certificate2 _trusted;

  private TrustedCertificate(X509Certificate2 certificate)
  {
    Certificate = certificate;
    _trusted = X509CertificateLoader.LoadCertificate(certificate.Export(X509ContentType.Cert));
    using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    store.Add(_trusted);
  }

  public static TrustedCertificate Create(IEnumerable<string> hosts)
  {
    using var key = RSA.Create(2048);
    var request = new CertificateRequest("CN=CRM stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    foreach (var host in hosts)
      names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    return new TrustedCertificate(certificate);
  }

  public void Dispose()
  {
    using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
    store.Open(OpenFlags.ReadWrite);
    store.Remove(_trusted);
  }
}
