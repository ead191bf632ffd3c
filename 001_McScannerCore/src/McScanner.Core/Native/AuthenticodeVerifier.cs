using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace McScanner.Core.Native;

/// <summary>
/// Bir dosyanın Authenticode doğrulama sonucu.
/// </summary>
public sealed record SignatureInfo(SignatureState State, string? Signer, bool IsCatalogSigned)
{
    public bool IsValid => State == SignatureState.Valid;

    /// <summary>Kullanıcıya gösterilen etiket; önekleri başka kodlar tarafından test edilir.</summary>
    public string Display
    {
        get
        {
            string? signed = State switch
            {
                SignatureState.Valid => "Geçerli imza",
                SignatureState.Invalid => "Geçersiz imza",
                SignatureState.Untrusted => "Güvenilmeyen imza",
                SignatureState.UntrustedTestRoot => "Güvenilmeyen imza (test kökü)",
                _ => null,
            };
            if (signed is null)
                return State == SignatureState.Unsigned ? "İmzasız" : "Doğrulanamadı";

            if (IsCatalogSigned)
                signed += " (katalog)";
            return string.IsNullOrEmpty(Signer) ? signed : signed + " — " + Signer;
        }
    }
}

/// <summary>
/// WinVerifyTrust ile gömülü imzayı, yoksa sistem kataloglarını doğrular. Çevrimdışı çalışır
/// (yalnızca önbellekteki URL'ler), sonuçları tam yola göre önbelleğe alır ve iş parçacığı güvenlidir.
/// Windows olmayan bir sistemde reddedilmiş bir çağrı gibi <see cref="SignatureState.Unknown"/> döner.
/// </summary>
public sealed class AuthenticodeVerifier
{
    private static readonly SignatureInfo UnknownInfo = new(SignatureState.Unknown, null, false);

    private readonly ConcurrentDictionary<string, SignatureInfo> _cache = new(StringComparer.OrdinalIgnoreCase);

    public AuthenticodeVerifier()
    {
    }

    public SignatureInfo Verify(string path)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(path))
            return UnknownInfo;

        string full;
        try
        {
            full = Path.GetFullPath(path);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or IOException)
        {
            return UnknownInfo;
        }

        if (!File.Exists(full))
            return UnknownInfo;

        return _cache.GetOrAdd(full, static p => VerifyCore(p));
    }

    private static SignatureInfo VerifyCore(string path)
    {
        try
        {
            int hr = VerifyEmbedded(path);
            if (!IsNoSignature(hr))
                return Create(Map(hr, catalog: false), path, isCatalog: false);

            // Gömülü imza yok: sistem kataloglarına bak (önce SHA256, sonra SHA1).
            using var file = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var hit = VerifyCatalog(path, file, sha256: true) ?? VerifyCatalog(path, file, sha256: false);
            return hit is { } h
                ? Create(Map(h.Result, catalog: true), h.CatalogPath, isCatalog: true)
                : new SignatureInfo(SignatureState.Unsigned, null, false);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or Win32Exception
                                       or IOException or UnauthorizedAccessException)
        {
            return UnknownInfo;
        }
    }

    private static SignatureInfo Create(SignatureState state, string signedFile, bool isCatalog) =>
        new(state, state is SignatureState.Unsigned or SignatureState.Unknown ? null : ReadSigner(signedFile), isCatalog);

    private static string? ReadSigner(string signedFile)
    {
        try
        {
            // Authenticode imzalayanını okuyan eskimemiş bir API yok (X509CertificateLoader PKCS#7 okumaz).
#pragma warning disable SYSLIB0057
            using var signed = X509Certificate.CreateFromSignedFile(signedFile);
#pragma warning restore SYSLIB0057
            using var cert = X509CertificateLoader.LoadCertificate(signed.GetRawCertData());
            string name = cert.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    private static bool IsNoSignature(int hr) =>
        (uint)hr is TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN;

    private static SignatureState Map(int hr, bool catalog) => (uint)hr switch
    {
        0 => SignatureState.Valid,
        // Katalogda bulunup yine de "imza yok" denirse doğrulanamamış sayılır.
        TRUST_E_NOSIGNATURE or TRUST_E_SUBJECT_FORM_UNKNOWN or TRUST_E_PROVIDER_UNKNOWN =>
            catalog ? SignatureState.Unknown : SignatureState.Unsigned,
        TRUST_E_BAD_DIGEST or TRUST_E_CERT_SIGNATURE or TRUST_E_EXPLICIT_DISTRUST => SignatureState.Invalid,
        CERT_E_UNTRUSTEDTESTROOT => SignatureState.UntrustedTestRoot,
        CERT_E_EXPIRED or CERT_E_VALIDITYPERIODNESTING or CERT_E_PURPOSE or CERT_E_UNTRUSTEDROOT
            or CERT_E_CHAINING or CERT_E_REVOKED or CERT_E_WRONG_USAGE or CERT_E_UNTRUSTEDCA
            or TRUST_E_COUNTER_SIGNER or TRUST_E_TIME_STAMP => SignatureState.Untrusted,
        _ => SignatureState.Unknown, // CRYPT_E_SECURITY_SETTINGS, TRUST_E_FAIL, dosya hataları...
    };

    private static unsafe int VerifyEmbedded(string path)
    {
        fixed (char* pPath = path)
        {
            var info = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)sizeof(WINTRUST_FILE_INFO),
                pcwszFilePath = pPath,
            };
            return WinVerify(WTD_CHOICE_FILE, &info);
        }
    }

    /// <summary>
    /// Dosyanın özetini katalog veritabanında arar; bulunursa katalog üyesi olarak doğrular.
    /// Katalogda yoksa (veya SHA256 bu sistemde desteklenmiyorsa) null döner.
    /// </summary>
    private static unsafe (int Result, string CatalogPath)? VerifyCatalog(string path, SafeFileHandle file, bool sha256)
    {
        nint admin;
        if (sha256)
        {
            try
            {
                if (!CryptCATAdminAcquireContext2(out admin, 0, "SHA256", 0, 0))
                    return null;
            }
            catch (EntryPointNotFoundException)
            {
                return null; // Windows 8 öncesi: yalnızca SHA1
            }
        }
        else if (!CryptCATAdminAcquireContext(out admin, 0, 0))
        {
            throw new Win32Exception();
        }

        try
        {
            var hash = new byte[64];
            uint cbHash = (uint)hash.Length;
            bool hashed = sha256
                ? CryptCATAdminCalcHashFromFileHandle2(admin, file, ref cbHash, hash, 0)
                : CryptCATAdminCalcHashFromFileHandle(file, ref cbHash, hash, 0);
            if (!hashed)
                return sha256 ? null : throw new Win32Exception();

            nint catInfo = CryptCATAdminEnumCatalogFromHash(admin, hash, cbHash, 0, 0);
            if (catInfo == 0)
                return null;

            try
            {
                CATALOG_INFO ci = default;
                ci.cbStruct = (uint)sizeof(CATALOG_INFO);
                if (!CryptCATCatalogInfoFromContext(catInfo, &ci, 0))
                    throw new Win32Exception();

                string catalogPath = new(ci.wszCatalogFile);
                string memberTag = Convert.ToHexString(hash, 0, (int)cbHash);
                fixed (char* pCatalog = catalogPath)
                fixed (char* pTag = memberTag)
                fixed (char* pPath = path)
                fixed (byte* pHash = hash)
                {
                    var info = new WINTRUST_CATALOG_INFO
                    {
                        cbStruct = (uint)sizeof(WINTRUST_CATALOG_INFO),
                        pcwszCatalogFilePath = pCatalog,
                        pcwszMemberTag = pTag,
                        pcwszMemberFilePath = pPath,
                        hMemberFile = file.DangerousGetHandle(),
                        pbCalculatedFileHash = pHash,
                        cbCalculatedFileHash = cbHash,
                        hCatAdmin = admin,
                    };
                    return (WinVerify(WTD_CHOICE_CATALOG, &info), catalogPath);
                }
            }
            finally
            {
                CryptCATAdminReleaseCatalogContext(admin, catInfo, 0);
            }
        }
        finally
        {
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    private static unsafe int WinVerify(uint unionChoice, void* unionInfo)
    {
        var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
        var data = new WINTRUST_DATA
        {
            cbStruct = (uint)sizeof(WINTRUST_DATA),
            dwUIChoice = WTD_UI_NONE,
            fdwRevocationChecks = WTD_REVOKE_NONE,
            dwUnionChoice = unionChoice,
            pUnion = unionInfo,
            dwStateAction = WTD_STATEACTION_VERIFY,
            dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL,
        };
        try
        {
            return WinVerifyTrust(0, &action, &data);
        }
        finally
        {
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            _ = WinVerifyTrust(0, &action, &data);
        }
    }

    // ---- wintrust.dll ----

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_CHOICE_CATALOG = 2;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;

    private const uint TRUST_E_PROVIDER_UNKNOWN = 0x800B0001;
    private const uint TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003;
    private const uint TRUST_E_NOSIGNATURE = 0x800B0100;
    private const uint TRUST_E_EXPLICIT_DISTRUST = 0x800B0111;
    private const uint TRUST_E_COUNTER_SIGNER = 0x80096003;
    private const uint TRUST_E_CERT_SIGNATURE = 0x80096004;
    private const uint TRUST_E_TIME_STAMP = 0x80096005;
    private const uint TRUST_E_BAD_DIGEST = 0x80096010;
    private const uint CERT_E_EXPIRED = 0x800B0101;
    private const uint CERT_E_VALIDITYPERIODNESTING = 0x800B0102;
    private const uint CERT_E_PURPOSE = 0x800B0106;
    private const uint CERT_E_UNTRUSTEDROOT = 0x800B0109;
    private const uint CERT_E_CHAINING = 0x800B010A;
    private const uint CERT_E_REVOKED = 0x800B010C;
    private const uint CERT_E_UNTRUSTEDTESTROOT = 0x800B010D;
    private const uint CERT_E_WRONG_USAGE = 0x800B0110;
    private const uint CERT_E_UNTRUSTEDCA = 0x800B0112;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public char* pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct WINTRUST_CATALOG_INFO
    {
        public uint cbStruct;
        public uint dwCatalogVersion;
        public char* pcwszCatalogFilePath;
        public char* pcwszMemberTag;
        public char* pcwszMemberFilePath;
        public nint hMemberFile;
        public byte* pbCalculatedFileHash;
        public uint cbCalculatedFileHash;
        public nint pcCatalogContext;
        public nint hCatAdmin;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct WINTRUST_DATA
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public void* pUnion; // pFile / pCatalog
        public uint dwStateAction;
        public nint hWVTStateData;
        public char* pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public nint pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct CATALOG_INFO
    {
        public uint cbStruct;
        public fixed char wszCatalogFile[260]; // MAX_PATH
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern unsafe int WinVerifyTrust(nint hwnd, Guid* pgActionID, WINTRUST_DATA* pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext2(out nint phCatAdmin, nint pgSubsystem, string pwszHashAlgorithm,
        nint pStrongHashPolicy, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out nint phCatAdmin, nint pgSubsystem, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(nint hCatAdmin, SafeFileHandle hFile, ref uint pcbHash,
        byte[] pbHash, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(SafeFileHandle hFile, ref uint pcbHash, byte[] pbHash, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern nint CryptCATAdminEnumCatalogFromHash(nint hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags,
        nint phPrevCatInfo);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern unsafe bool CryptCATCatalogInfoFromContext(nint hCatInfo, CATALOG_INFO* psCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(nint hCatAdmin, nint hCatInfo, uint dwFlags);

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(nint hCatAdmin, uint dwFlags);
}
