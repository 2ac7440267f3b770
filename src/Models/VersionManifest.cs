/*
 * Holds the remote version document that System.Text.Json binds into five string properties. Each
 * JSON key is set by its attribute, so the JSON names stay fixed when a C# property is renamed.
 */
using System.Text.Json.Serialization;

namespace BrameZo.Models;

/// <summary>
/// Schema of the remote version.json:
/// { "updaterVersion", "updaterUrl", "updaterSha256",
///   "gameManifestVersion", "gameManifestUrl" }
/// </summary>
internal sealed class VersionManifest
{
    /// <summary>
    /// The JSON "updater" keys bind to the Installer-named properties.
    /// </summary>
    [JsonPropertyName("updaterVersion")]   public required string InstallerVersion { get; init; }
    [JsonPropertyName("updaterUrl")]       public required string InstallerUrl { get; init; }
    [JsonPropertyName("updaterSha256")]    public required string InstallerSha256 { get; init; }
    [JsonPropertyName("gameManifestVersion")] public required string GameManifestVersion { get; init; }
    [JsonPropertyName("gameManifestUrl")]     public required string GameManifestUrl { get; init; }
}
