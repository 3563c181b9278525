// Stand-in for the CloudPC Registration Service, which can't be had here: an HTTPS server on
// localhost that accepts the tool's registration POST for one token, issued for one customer id
// and one user id, and checks it as the service would.
// Usage: RegistrationService <port> <token> <customerId> <userId>
// At start it makes a self-signed certificate for localhost and writes it to cert.pem in the
// current directory, so that Mono can be told to trust it (cert-sync --user cert.pem).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

int port = int.Parse(args[0]);
string token = args[1], customerId = args[2], userId = args[3];

using RSA certificateKey = RSA.Create(2048);
var certificateRequest = new CertificateRequest("CN=localhost", certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
var subjectAlternativeNames = new SubjectAlternativeNameBuilder();
subjectAlternativeNames.AddDnsName("localhost");
certificateRequest.CertificateExtensions.Add(subjectAlternativeNames.Build());
using X509Certificate2 certificate = certificateRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
File.WriteAllText("cert.pem", certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(options => options.ListenLocalhost(port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/register", (HttpRequest request, RegistrationRequest body) =>
{
    if (request.Headers.Authorization != "C365 token=" + token) return Results.Unauthorized();
    if (request.Headers["Obrotro-CustomerId"] != customerId) return Results.BadRequest("The token was not issued for this customer");
    if (body.UserId != userId) return Results.BadRequest("The token was not issued for this user");
    if (string.IsNullOrEmpty(body.MachineId) || string.IsNullOrEmpty(body.MachineName) || string.IsNullOrEmpty(body.RegionName) || string.IsNullOrEmpty(body.PublicServiceKey))
        return Results.BadRequest("MachineId, MachineName, RegionName and PublicServiceKey are required");
    if (!Guid.TryParse(body.MachineId, out _)) return Results.BadRequest("MachineId is not a GUID");
    if (!IsRsaPublicKey(body.PublicServiceKey)) return Results.BadRequest("PublicServiceKey is not an RSA public key");

    Console.WriteLine($"Registered machine {body.MachineId} name {body.MachineName} region {body.RegionName}" +
        (body.MachineDomainSid != null ? $" MachineDomainSid {body.MachineDomainSid}" : ""));
    return Results.Ok();
});

await app.StartAsync();
Console.WriteLine($"Registration service stand-in listening on https://localhost:{port}/register");
await app.WaitForShutdownAsync();

// The key pair stand-in writes keys as RSA XML; a public key carries no private exponent.
static bool IsRsaPublicKey(string key)
{
    try
    {
        using RSA rsa = RSA.Create();
        rsa.FromXmlString(key);
        return !key.Contains("<D>");
    }
    catch (CryptographicException)
    {
        return false;
    }
}

record RegistrationRequest(string? UserId, string? MachineId, string? MachineDomainSid, string? MachineName, string? RegionName, string? PublicServiceKey);
