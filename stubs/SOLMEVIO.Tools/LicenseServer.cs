// Stand-in for the SOLMEVIO licensing server. It answers in-process (nothing goes over the
// network) and refuses every request: trials, activations and the confirmation of a license
// file. No key, file, date or setting gets a different answer.
namespace SOLMEVIO.Tools.LicensingClient;

internal static class LicenseServer
{
    /// <summary>The server's only answer: the request is refused.</summary>
    internal static string Refuse(string request, string product) =>
        $"The licensing server refused the {request}: it issues and confirms no licenses for {product}.";
}
