// Stand-in for a public time-stamping authority (RFC 3161 over HTTP), used by the tests of
// PadesSigner's time stamps in place of a real TSA server (which cannot be reached here).
// It listens on 127.0.0.1 on a free port, makes its own RSA key and self-signed certificate
// (critical id-kp-timeStamping EKU) and answers application/timestamp-query POSTs with a
// time-stamp response that BouncyCastle's Org.BouncyCastle.Tsp classes build and sign.
// Compiled into the test project only.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;

namespace RalroVia.Stubs;

public sealed class TimestampAuthority : IDisposable
{
    readonly HttpListener _http = new();
    readonly TimeStampResponseGenerator _responses;
    long _serial;

    /// <summary>The URL to POST time-stamp queries to.</summary>
    public string Url { get; }

    /// <summary>The TSA's certificate (public part), as it signs the tokens.</summary>
    public X509Certificate2 Certificate { get; }

    public TimestampAuthority()
    {
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=RalroVia Test TSA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.8") }, true));
        req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        var now = DateTimeOffset.UtcNow;
        Certificate = X509CertificateLoader.LoadCertificate(req.CreateSelfSigned(now.AddDays(-1), now.AddYears(1)).RawData);
        var bcCert = DotNetUtilities.FromX509Certificate(Certificate);
        var tokens = new TimeStampTokenGenerator(DotNetUtilities.GetRsaKeyPair(rsa).Private, bcCert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
        tokens.SetCertificates(CollectionUtilities.CreateStore(new[] { bcCert }));
        _responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);

        // A free port: let the system pick one, release it and listen on it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        _ = Task.Run(Serve);
    }

    async Task Serve()
    {
        while (_http.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _http.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            using var body = new MemoryStream();
            await ctx.Request.InputStream.CopyToAsync(body);
            byte[] answer;
            try
            {
                var request = new TimeStampRequest(body.ToArray());
                var response = _responses.Generate(request, BigInteger.ValueOf(Interlocked.Increment(ref _serial)), DateTime.UtcNow);
                answer = response.GetEncoded();
                ctx.Response.ContentType = "application/timestamp-reply";
            }
            catch (Exception e) when (e is TspException or IOException or ArgumentException)
            {
                ctx.Response.StatusCode = 400;
                answer = [];
            }
            await ctx.Response.OutputStream.WriteAsync(answer);
            ctx.Response.Close();
        }
    }

    public void Dispose()
    {
        _http.Stop();
        _http.Close();
    }
}
