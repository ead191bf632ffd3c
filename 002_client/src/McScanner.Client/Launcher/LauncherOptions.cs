using McScanner.Client.Shared;

namespace McScanner.Client.Launcher;

/// <summary>
/// What this launch may do, resolved once at start from the command line, the launch stamp
/// (or config) and the token's privilege level.
/// </summary>
public sealed class LauncherOptions
{
	/// <summary>The panel's address, checked with <see cref="UploadClient.TryValidateServer"/>; null when none or not acceptable.</summary>
	public Uri? Server { get; private init; }

	/// <summary>The scan code handed over with the executable (its stamp or file name).</summary>
	public string? PresetCode { get; set; }

	/// <summary><c>--local</c>: nothing is sent anywhere, not even the queued uploads.</summary>
	public bool LocalOnly { get; private init; }

	/// <summary>A local scan (result shown on this machine) may be run.</summary>
	public bool LocalAvailable { get; private init; }

	/// <summary>The only thing this launch does is scan and upload.</summary>
	public bool UploadOnly => !LocalAvailable;

	public bool Elevated { get; private init; }

	/// <summary>Not elevated: modules that need administrator rights are left out.</summary>
	public bool Limited => !Elevated;

	public string ClientVersion { get; private init; } = "";

	public static LauncherOptions Resolve(string[] args, bool elevated, string? server, string version, bool allowLocal)
	{
		var uri = UploadClient.TryValidateServer(server, out var checkedUri, out _) ? checkedUri : null;
		var localOnly = args.Contains("--local", StringComparer.OrdinalIgnoreCase);
		return new LauncherOptions
		{
			Server = uri,
			LocalOnly = localOnly,
			LocalAvailable = localOnly || allowLocal || uri is null,
			Elevated = elevated,
			ClientVersion = version,
		};
	}
}
