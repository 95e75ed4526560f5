/*
 * Reads the program's version and describes a published update package. Current takes the
 * assembly's informational version and falls back to 0.0.0 when it is missing or unparsable.
 * UpdateManifest only holds the fields of one package description.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace MediaTagger.Services;

/// <summary>The program's own version, in three parts.</summary>
internal static class AppVersion
{
	public static Version? Parse(string? text)
	{
		if (string.IsNullOrWhiteSpace(text))
			return null;

		// Anything from the first '+' or '-' on is dropped, and a missing third part becomes 0.
		// For example, "1.4-beta+abc" gives 1.4.0, while "7" fails TryParse and gives null.
		var core = text.Split('+', '-')[0];
		if (!Version.TryParse(core, out var version))
			return null;

		// The three-part version is what the update menu shows.
		return new Version(version.Major, version.Minor, Math.Max(version.Build, 0));
	}

	public static Version Current { get; } =
		Parse(typeof(AppVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion)
		?? new Version(0, 0, 0);
}

/// <summary>
/// Description of a published update package.
/// </summary>
internal sealed class UpdateManifest
{
	public long Size { get; set; }
	public string? Notes { get; set; }
	public string Version { get; set; } = "";
	public string PackageUrl { get; set; } = "";
	public string Sha256 { get; set; } = "";
	public string Signature { get; set; } = "";
}
