/*
 * Holds the embedded public key for checking update signatures, and the three outcomes of an
 * update check.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace MediaTagger.Services;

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
