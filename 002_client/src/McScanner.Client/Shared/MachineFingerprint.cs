/*
 * Builds a per-PC, per-Windows-user identifier by reading the registry MachineGuid and the current
 * user's SID, then hashing them. The parameterless Compute reads both values and passes them to
 * the overload, which can also be given values directly. Either read returns null on the listed
 * failures, so that part of the hash input is empty.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace McScanner.Client.Shared;

/// <summary>
/// Stable per-PC, per-Windows-user identifier for anti-sharing detection.
/// Raw machine identifiers are hashed, never stored directly.
/// </summary>
public static class MachineFingerprint
{
	public static string Compute() => Compute(ReadMachineGuid(), ReadUserSid());

	public static string Compute(string? machineGuid, string? userSid)
	{
		// Null parts concatenate as empty strings. Trimming and case-folding make variants match:
		// a GUID of " ABC " and "abc" give the same basis.
		var basis = "renretra|" + machineGuid?.Trim().ToLowerInvariant() + "|" + userSid?.Trim().ToUpperInvariant();
		// Output is always 64 lowercase hex characters.
		return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis))).ToLowerInvariant();
	}

	private static string? ReadMachineGuid()
	{
		try
		{
			// Opening the 64-bit view makes a 32-bit process read the same key as a 64-bit one.
			using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
				.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", writable: false);
			return key?.GetValue("MachineGuid") as string;
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException)
		{
			return null;
		}
	}

	private static string? ReadUserSid()
	{
		try
		{
			using var identity = WindowsIdentity.GetCurrent();
			// User may be null, which gives a null SID.
			return identity.User?.Value;
		}
		catch (Exception ex) when (ex is System.Security.SecurityException or PlatformNotSupportedException) { return null; }
	}
}
