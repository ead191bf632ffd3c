// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which exists on Windows
// only: the launcher builds with this file on other machines, so UploadQueue can keep its files
// encrypted there. It encrypts with AES-GCM under a per-user key file kept in the user's local
// application data folder; the entropy is bound in as associated data. Windows builds use the real package.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
	CurrentUser,
}

public static class ProtectedData
{
	private const int NonceSize = 12;
	private const int TagSize = 16;

	private static readonly Lazy<byte[]> Key = new(LoadOrCreateKey);

	public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		var nonce = RandomNumberGenerator.GetBytes(NonceSize);
		var output = new byte[NonceSize + TagSize + userData.Length];
		using var aes = new AesGcm(Key.Value, TagSize);
		aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
		nonce.CopyTo(output, 0);
		return output;
	}

	public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
	{
		if (encryptedData.Length < NonceSize + TagSize)
			throw new CryptographicException("Şifreli veri bozuk.");
		var plain = new byte[encryptedData.Length - NonceSize - TagSize];
		using var aes = new AesGcm(Key.Value, TagSize);
		aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
			encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
		return plain;
	}

	private static byte[] LoadOrCreateKey()
	{
		var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "renretra");
		var path = Path.Combine(dir, "protected-data.key");
		if (File.Exists(path)) return File.ReadAllBytes(path);
		Directory.CreateDirectory(dir);
		var key = RandomNumberGenerator.GetBytes(32);
		try
		{
			using var file = new FileStream(path, new FileStreamOptions
			{
				Mode = FileMode.CreateNew,
				Access = FileAccess.Write,
				UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
			});
			file.Write(key);
			return key;
		}
		catch (IOException) when (File.Exists(path))
		{
			// Another process made it first.
			return File.ReadAllBytes(path);
		}
	}
}
