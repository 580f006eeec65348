/*
 * Reads Authenticode status and a publisher name for a file. On Windows, Verify asks
 * WinVerifyTrust for a verdict and copies the first signer's certificate bytes out of the verifier
 * state. When no bytes come back, ReadEmbeddedCertificate reads the certificate straight from the
 * signed file. Inspect joins these into Details, taking the publisher from the certificate's
 * simple name, or else from the file's version-info company name. Off Windows, Verify always
 * returns Unknown with no bytes, so only the embedded certificate and version info can supply
 * data.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace RENDAREN.Windows.Startup;

public static class FileSignature
{
 /// <summary>Inspects a startup target and extracts only passive Authenticode metadata.</summary>
 public static (SignatureState State, string? Publisher) Read(string? path)
 {
     // A narrower view of Inspect that drops the error code and the HasCertificate flag.
     var details = Inspect(path);
     return (details.State, details.Publisher);
 }

 /// <summary>
 /// Returns a new certificate that the caller owns and must dispose. It is built from the
 /// verifier's signer bytes when present, else from the embedded certificate. A blank or missing
 /// path gives null.
 /// </summary>
 public static X509Certificate2? ReadCertificate(string? path)
 {
     if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
         return null;
     var verification = Verify(path);
     if (verification.Certificate is not null)
         return new X509Certificate2(verification.Certificate);
     return ReadEmbeddedCertificate(path);
 }

 static X509Certificate2? ReadEmbeddedCertificate(string path)
 {
     try
     {
         using var certificate = X509Certificate.CreateFromSignedFile(path);
         // Mono answers a file without a signature with an empty certificate.
         return certificate.Handle == IntPtr.Zero ? null : new X509Certificate2(certificate);
     }
     catch (Exception ex) when (ex is CryptographicException or IOException or UnauthorizedAccessException)
     {
         // A failed read counts as "no certificate"; other exception types still propagate.
         return null;
     }
 }

 public static Details Inspect(string? path)
 {
     if (string.IsNullOrEmpty(path) || !File.Exists(path))
         return default;
     var verification = Verify(path);
     var publisher = (string?)null;
     // Disposed when Inspect returns; only the publisher string is kept from it.
     using var certificate = verification.Certificate is { } raw
         ? new X509Certificate2(raw)
         : ReadEmbeddedCertificate(path);
     if (certificate is not null)
         publisher = certificate.GetNameInfo(X509NameType.SimpleName, false);
     // Used when there is no certificate or its simple name is blank.
     if (string.IsNullOrWhiteSpace(publisher))
     {
         try { publisher = System.Diagnostics.FileVersionInfo.GetVersionInfo(path).CompanyName; }
         catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
     }
     return new Details(
         verification.State,
         string.IsNullOrWhiteSpace(publisher) ? null : publisher.Trim(),
         verification.Error,
         certificate is not null);
 }

 /// <summary>
 /// Returns the verdict, the raw error code from WinVerifyTrust and a copy of the signer
 /// certificate's bytes.
 /// </summary>
 static (SignatureState State, uint Error, byte[]? Certificate) Verify(string path)
 {
     if (!OperatingSystem.IsWindows())
         return (SignatureState.Unknown, 0, null);
     var info = new WinTrustFileInfo
     {
         cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
         pcwszFilePath = path
     };
     // WinTrustData.pFile needs a pointer, so the file info is marshaled into unmanaged memory.
     // Passing false to StructureToPtr fits because the block is fresh.
     var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
     try
     {
         Marshal.StructureToPtr(info, infoPtr, false);
         var data = new WinTrustData
         {
             cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
             dwUIChoice = 2,
             fdwRevocationChecks = 0,
             dwUnionChoice = 1,
             pFile = infoPtr,
             dwStateAction = 1,
             dwProvFlags = 0x00001000
         };
         var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
         // This call leaves a state handle in data.hWVTStateData, which the helper calls below
         // read from.
         var error = WinVerifyTrust(IntPtr.Zero, ref action, ref data);
         byte[]? certificate = null;
         try
         {
             // Each helper runs only if the previous step gave a non-zero pointer. The calls pick
             // signer 0 (not a countersigner) and certificate 0 of its chain.
             var provider = data.hWVTStateData == IntPtr.Zero
             ? IntPtr.Zero
             : WTHelperProvDataFromStateData(data.hWVTStateData);
             var signer = provider == IntPtr.Zero
             ? IntPtr.Zero
             : WTHelperGetProvSignerFromChain(provider, 0, false, 0);
             var providerCertificate = signer == IntPtr.Zero
             ? IntPtr.Zero
             : WTHelperGetProvCertFromChain(signer, 0);
             if (providerCertificate != IntPtr.Zero)
             {
                 var entry = Marshal.PtrToStructure<ProviderCertificate>(providerCertificate);
                 if (entry.Certificate != IntPtr.Zero)
                 {
                     // The bytes are copied because the native certificate lives in verifier state
                     // that is released in the finally block.
                     using var value = new X509Certificate2(entry.Certificate);
                     certificate = value.RawData;
                 }
             }
         }
         catch (Exception ex) when (ex is CryptographicException or EntryPointNotFoundException)
         {
             // The caller can still fall back to fully parsing the unauthenticated PE certificate.
         }
         finally
         {
             // Runs even when extraction throws, handing the same data, now holding the state
             // handle, back with dwStateAction set to 2.
             data.dwStateAction = 2;
             WinVerifyTrust(IntPtr.Zero, ref action, ref data);
         }
         // Zero maps to Signed, the three listed codes to NotEmbedded, and every other code to
         // Invalid. Any certificate bytes found are returned whatever the verdict.
         return error switch
         {
             0 => (SignatureState.Signed, error, certificate),
             0x800B0100 or 0x800B0001 or 0x800B0003 => (SignatureState.NotEmbedded, error, certificate),
             _ => (SignatureState.Invalid, error, certificate)
         };
     }
     finally
     {
         // Frees the marshaled path string inside the block before the block itself is freed.
         Marshal.DestroyStructure<WinTrustFileInfo>(infoPtr);
         Marshal.FreeHGlobal(infoPtr);
     }
 }

 [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
 [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
 static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
 [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
 [DllImport("wintrust.dll", ExactSpelling = true)]
 static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
 [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
 [DllImport("wintrust.dll", ExactSpelling = true)]
 static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provider, uint signer, [MarshalAs(UnmanagedType.Bool)] bool countersigner, uint counterSignerIndex);
 [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
 [DllImport("wintrust.dll", ExactSpelling = true)]
 static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);

 /// <summary>Metadata extracted from the Windows Authenticode verifier.</summary>
 public readonly record struct Details(SignatureState State, string? Publisher, uint? Error, bool HasCertificate);

 /// <summary>
 /// The field order must match the native layout. hFile and pgKnownSubject are left zero, so only
 /// the path identifies the file.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 struct WinTrustFileInfo
 {
     public uint cbStruct;
     public string? pcwszFilePath;
     public IntPtr hFile;
     public IntPtr pgKnownSubject;
 }

 /// <summary>
 /// cbStruct is set to the marshaled size, and fields left unset stay zero.
 /// </summary>
 [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
 struct WinTrustData
 {
     public uint cbStruct;
     public IntPtr pPolicyCallbackData;
     public IntPtr pSIPClientData;
     public uint dwUIChoice;
     public uint fdwRevocationChecks;
     public uint dwUnionChoice;
     public IntPtr pFile;
     public uint dwStateAction;
     public IntPtr hWVTStateData;
     public IntPtr pwszURLReference;
     public uint dwProvFlags;
     public uint dwUIContext;
     public IntPtr pSignatureSettings;
 }

 /// <summary>
 /// Only the leading size and certificate pointer of the native entry are read.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]
 struct ProviderCertificate
 {
     public uint Size;
     public IntPtr Certificate;
 }
}
