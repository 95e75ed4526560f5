/*
 * Reads the program's version and describes a published update package. Current takes the
 * assembly's informational version and falls back to 0.0.0 when it is missing or unparsable.
 * UpdateManifest only holds the fields of one package description. UpdateService fetches the
 * manifest from the address in the settings, and installs a package only after its size, SHA-256
 * and ECDSA P-256 signature check out, by handing it to the Updater. Also holds the embedded public
 * key for checking update signatures, and the three outcomes of an update check.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using MediaTagger.Dom;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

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

internal static class UpdatePublicKey
{
	public const string Value = "Ab7qQhfiYjiWywJ8Y6pnXBoeekJO0DcgknjAnlbwYiLVkmibHDPl3JO/BE9MUXvronLfnFD3mlaBD5Hx2dk2zg==";
}

internal enum UpdateStatus
{
	UpToDate,
	Available,
	Failed
}

/// <summary>What one update check found.</summary>
internal sealed class UpdateCheckResult
{
	public UpdateStatus Status { get; init; }
	public Version? Latest { get; init; }
	public string Message { get; init; } = "";
	public UpdateManifest? Manifest { get; init; }
}

/// <summary>
/// Checks the update manifest, and downloads, verifies and hands a package to the Updater.
/// </summary>
internal sealed class UpdateService
{
	public const string ResultFileName = "update-result.json";
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };
	private readonly string? _manifestUrl;

	/// <param name="manifestUrl">The manifest's address; null reads it from the settings at each check.</param>
	public UpdateService(string? manifestUrl = null)
	{
		_manifestUrl = manifestUrl;
	}

	private string? ManifestUrl => _manifestUrl ?? Settings.LoadSettingsFromFile().UpdateManifestUrl;

	private static string ResultFile => Path.Combine(AppLog.LogDirectory, ResultFileName);

	public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct)
	{
		var url = ManifestUrl;
		if (string.IsNullOrWhiteSpace(url))
			return new UpdateCheckResult { Status = UpdateStatus.Failed, Message = "No update address is set (UpdateManifestUrl in " + Settings.SettingsFileName + ")." };
		try
		{
			using var response = await Http.GetAsync(url, ct).ConfigureAwait(false);
			response.EnsureSuccessStatusCode();
			var manifest = JsonSerializer.Deserialize<UpdateManifest>(await response.Content.ReadAsStringAsync().ConfigureAwait(false),
				new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
			var latest = AppVersion.Parse(manifest?.Version)
				?? throw new InvalidDataException("The manifest holds no valid version.");
			AppLog.Info($"Update check: {latest.ToString(3)} published, {AppVersion.Current.ToString(3)} running.");
			return latest > AppVersion.Current
				? new UpdateCheckResult { Status = UpdateStatus.Available, Latest = latest, Manifest = manifest, Message = $"Version {latest.ToString(3)} is available." }
				: new UpdateCheckResult { Status = UpdateStatus.UpToDate, Latest = latest, Manifest = manifest, Message = $"MediaTagger {AppVersion.Current.ToString(3)} is up to date." };
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException or UriFormatException or InvalidOperationException)
		{
			AppLog.Warn("Update check failed", ex);
			return new UpdateCheckResult { Status = UpdateStatus.Failed, Message = ex.Message };
		}
	}

	/// <summary>
	/// Downloads and verifies the package, unpacks it and starts the Updater on it.
	/// </summary>
	/// <returns>The reason the install cannot go ahead, or null once the Updater runs.</returns>
	public async Task<string?> StartInstallAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
	{
		var manifest = update.Manifest;
		var root = InstallRoot();
		if (manifest == null || root == null)
			return "This copy cannot update itself.";

		var work = Path.Combine(Path.GetTempPath(), "MediaTagger_update_" + manifest.Version);
		try
		{
			if (Directory.Exists(work))
				Directory.Delete(work, true);
			Directory.CreateDirectory(work);
			var package = Path.Combine(work, "package.zip");
			await DownloadAsync(new Uri(new Uri(ManifestUrl!), manifest.PackageUrl), package, manifest.Size, progress, ct).ConfigureAwait(false);

			var error = Verify(package, manifest);
			if (error != null)
			{
				AppLog.Warn("Update package refused: " + error);
				return error;
			}

			var source = Path.Combine(work, "files");
			ZipFile.ExtractToDirectory(package, source);
			var updater = new[] { source, root }
				.SelectMany(folder => new[] { Path.Combine(folder, "Updater.exe"), Path.Combine(folder, "Updater") })
				.FirstOrDefault(File.Exists);
			if (updater == null)
				return "The Updater was not found.";

			var exe = Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "MediaTagger.exe");
			var start = new System.Diagnostics.ProcessStartInfo(updater,
				string.Join(" ", new[] { "--target", root, "--source", source, "--exe", exe, "--version", manifest.Version,
						"--pid", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(), "--result", ResultFile,
						"--log", Path.Combine(AppLog.LogDirectory, "updater.log") }
					.Select(argument => "\"" + argument + "\"")))
			{
				UseShellExecute = false,
				WorkingDirectory = work,
			};
			System.Diagnostics.Process.Start(start);
			AppLog.Info($"Updater started for version {manifest.Version}.");
			return null;
		}
		catch (Exception ex) when (ex is IOException or HttpRequestException or TaskCanceledException or UnauthorizedAccessException
			or InvalidDataException or System.ComponentModel.Win32Exception)
		{
			AppLog.Warn("Update install failed", ex);
			return ex.Message;
		}
	}

	private static async Task DownloadAsync(Uri uri, string file, long size, IProgress<int> progress, CancellationToken ct)
	{
		using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
		response.EnsureSuccessStatusCode();
		using var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
		using var output = File.Create(file);
		var buffer = new byte[81920];
		long done = 0;
		int read;
		while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
		{
			await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
			done += read;
			if (size > 0)
				progress.Report((int)(done * 100 / size));
		}
	}

	/// <summary>The reason a downloaded package is refused, or null when size, hash and signature match the manifest.</summary>
	internal static string? Verify(string package, UpdateManifest manifest)
	{
		var bytes = File.ReadAllBytes(package);
		if (bytes.Length != manifest.Size)
			return $"The package has {bytes.Length} bytes instead of {manifest.Size}.";
		byte[] hash;
		using (var sha = SHA256.Create())
			hash = sha.ComputeHash(bytes);
		if (!string.Equals(BitConverter.ToString(hash).Replace("-", ""), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
			return "The package's SHA-256 does not match the manifest.";
		if (!VerifySignature(hash, manifest.Signature))
			return "The package's signature is missing or not valid; it was not installed.";
		return null;
	}

	/// <summary>
	/// Checks an ECDSA P-256 signature, r and s of 32 bytes each in Base64, of the package's SHA-256
	/// against the embedded 64-byte public key.
	/// </summary>
	private static bool VerifySignature(byte[] hash, string signature)
	{
		byte[] rs;
		try { rs = Convert.FromBase64String(signature); }
		catch (FormatException) { return false; }
		if (rs.Length != 64)
			return false;

		var key = Convert.FromBase64String(UpdatePublicKey.Value);
		var curve = NistNamedCurves.GetByName("P-256");
		try
		{
			var point = curve.Curve.CreatePoint(
				new Org.BouncyCastle.Math.BigInteger(1, key, 0, 32),
				new Org.BouncyCastle.Math.BigInteger(1, key, 32, 32));
			var signer = new ECDsaSigner();
			signer.Init(false, new ECPublicKeyParameters(point, new ECDomainParameters(curve)));
			return signer.VerifySignature(hash,
				new Org.BouncyCastle.Math.BigInteger(1, rs, 0, 32),
				new Org.BouncyCastle.Math.BigInteger(1, rs, 32, 32));
		}
		catch (ArgumentException)
		{
			return false;
		}
	}

	/// <summary>The installation folder, or null when this process cannot write to it.</summary>
	public static string? InstallRoot()
	{
		var root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
		try
		{
			var probe = Path.Combine(root, ".write_test_" + Guid.NewGuid().ToString("N"));
			File.WriteAllText(probe, "");
			File.Delete(probe);
			return root;
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			return null;
		}
	}

	/// <summary>
	/// Reads the result the Updater left and deletes it, so it is reported once.
	/// </summary>
	/// <returns>A notice for a failed install, else null.</returns>
	public static string? ReportLastResult()
	{
		try
		{
			if (!File.Exists(ResultFile))
				return null;
			var text = File.ReadAllText(ResultFile);
			File.Delete(ResultFile);
			using var result = JsonDocument.Parse(text);
			var root = result.RootElement;
			if (root.GetProperty("Success").GetBoolean())
			{
				AppLog.Info("Update to " + root.GetProperty("Version").GetString() + " installed.");
				return null;
			}
			return $"The update to version {root.GetProperty("Version").GetString()} failed, and the previous version was kept:\n\n{root.GetProperty("Message").GetString()}";
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException)
		{
			AppLog.Warn("The result of the last update could not be read", ex);
			return null;
		}
	}
}
