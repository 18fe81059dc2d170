using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LiveTranslate.App;

/// <summary>
/// Identidad de un build entregable: canal, versión e integridad.
/// </summary>
public sealed record AppRelease(
    int SchemaVersion,
    string Channel,
    string Version,
    string FileName,
    long SizeBytes,
    string Sha256,
    string Notes,
    DateTimeOffset? ReleasedAt = null,
    long BuildNumber = 0)
{
    /// <summary>
    /// "1.0.9 · DEV" / "1.0.9 · PROD": la versión seguida de su canal.
    /// </summary>
    public string DisplayLabel => Version + " · " + (Channel == "dev" ? "DEV" : "PROD");
}
