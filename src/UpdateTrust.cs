using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BraviNia.Shared;

/// <summary>
/// Whether a file we are about to put on this computer really was made
/// by us.
/// </summary>
public static class UpdateTrust
{
    /// <summary>
    /// Whose name a signature has to carry: the organisation in the
    /// signer's certificate.
    /// </summary>
    public const string Publisher = "Contoso Software Company";

    /// <summary>The country in the signer's name.</summary>
    public const string PublisherCountry = "ZA";

    /// <summary>
    /// The authority that must have issued it. A signature that carries
    /// our name on an authority we did not use is refused.
    /// </summary>
    public static readonly string[] Issuers = ["Sectigo Limited"];

    /// <summary>
    /// The action that asks for Authenticode checking with the default trust policy; Windows
    /// chooses the policy by this identifier.
    /// </summary>
    private static readonly Guid GenericVerifyV2 =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>The answer to a check, and why.</summary>
    public sealed record Verdict(bool Ok, string Why, string Version = "")
    {
        /// <summary>
        /// A refusal keeps the version read so far, so a caller can report what was offered even
        /// when it is turned down.
        /// </summary>
        public static Verdict No(string why, string version = "") => new(false, why, version);

        /// <summary>The check could not be made now, and may succeed later.</summary>
        public bool TryLater { get; init; }
    }

    /// <summary>Whether a signature is valid, and whose it is.</summary>
    /// <remarks>
    /// A signature whose revocation could not be checked is refused, but
    /// marked as worth trying again later.
    /// </remarks>
    public static Verdict Signature(string path)
    {
        // WinTrust exists only on Windows; elsewhere every file is refused rather than let through
        // unchecked.
        if (!OperatingSystem.IsWindows())
            return Verdict.No("only Windows can check a signature");
        if (!File.Exists(path))
            return Verdict.No($"{Path.GetFileName(path)} is not there");

        // Both are declared outside the try so the revocation case can return before the signer is
        // read at all.
        uint code;
        X509Certificate2? signer;
        try
        {
            (code, signer) = Verify(path);
            // A refused signature's certificate is not read, so it is disposed here.
            if (code != 0) signer?.Dispose();

            // Whether the certificate was revoked could not be checked.
            // That is not evidence against the file, and the answer is
            // not forever.
            if (code is 0x80092013 or 0x800B010E)
                return Verdict.No(
                    $"{Path.GetFileName(path)}: {Describe(code)}") with { TryLater = true };
            // Any other non-zero code is a hard refusal, never retried; zero alone means Windows
            // accepted the signature and its chain.
            if (code != 0)
                return Verdict.No($"{Path.GetFileName(path)}: {Describe(code)}");

            // Windows may accept a file yet yield no signer here; without a certificate the
            // publisher cannot be named, so the file is refused.
            if (signer is null)
                return Verdict.No(
                    $"{Path.GetFileName(path)}: no signer could be read from its signature");
            // The certificate was made from a handle Windows gave out, and is disposed on every
            // path once its name has been read.
            using (signer)
            {
                var problem = SignerProblem(signer, Path.GetFileName(path));
                if (problem is not null)
                    return Verdict.No(problem);
            }

            return new Verdict(true, "signed by us");
        }
        catch (Exception ex)
        {
            // An exception from the native call or the name parsing refuses the file and keeps the
            // message; it is not marked TryLater.
            return Verdict.No($"{Path.GetFileName(path)}: the signature could not be checked ({ex.Message})");
        }
    }

    /// <summary>Whose signature this is, named.</summary>
    public static string? SignerProblem(X509Certificate2 signer, string file)
    {
        // Both fields must match exactly and case-sensitively; a certificate with two
        // organisations gives "A + B" and so never matches.
        var (org, country) = Fields(signer.SubjectName);
        if (org != Publisher || country != PublisherCountry)
            return $"{file} is signed by \"{org}\" ({country}), not by us";

        // Only the issuer's organisation is compared, so any certificate of that authority
        // qualifies, not one chosen certificate.
        string issuer = Fields(signer.IssuerName).Org;
        if (!Issuers.Contains(issuer))
            return $"{file} carries our name on a certificate issued by " +
                   $"\"{issuer}\", which is not the authority we use";

        // Null means acceptable; any text is the reason for refusal.
        return null;
    }

    /// <summary>Whether a file may be put on this computer.</summary>
    /// <remarks>
    /// Signed by us, stamped with a released version, the version it was
    /// offered as (when one is given), and newer than what is installed.
    /// </remarks>
    public static Verdict Accept(string path, string installed,
                                 string? expected = null)
    {
        // The signature is checked first so the version is never trusted from a file that is not
        // ours.
        var sig = Signature(path);
        if (!sig.Ok) return sig;

        string version;
        try { version = FileVersion(path); }
        catch (Exception ex)
        {
            return Verdict.No(
                $"{Path.GetFileName(path)}: its version could not be read ({ex.Message})");
        }

        // An unstamped build reads as the empty string or a default number; it is refused before
        // comparing so it cannot pass as newer.
        if (!AppVersion.IsStamped(version))
            return Verdict.No(
                $"{Path.GetFileName(path)} is not a released build " +
                $"(version \"{version}\")", version);

        // The offered version must be the same, not merely newer, so a server cannot swap in a
        // different release under the same offer.
        if (expected is not null && AppVersion.Compare(version, expected) != 0)
            return Verdict.No(
                $"{Path.GetFileName(path)} is version {version}, not the " +
                $"{expected} it was offered as", version);

        // Equal counts as not newer, so reinstalling the same version is refused as well as going
        // back.
        if (AppVersion.Compare(version, installed) <= 0)
            return Verdict.No(
                $"{Path.GetFileName(path)} is version {version}, not newer than " +
                $"the {AppVersion.Label(installed)} installed", version);

        return new Verdict(true, "signed by us, and newer", version);
    }

    /// <summary>The file's own stamped version, asked of Windows.</summary>
    public static string FileVersion(string path)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        var v = new Version(info.FileMajorPart, info.FileMinorPart,
                            info.FileBuildPart, info.FilePrivatePart);
        return v != new Version(0, 0, 0, 0) ? v.ToString() : "";
    }

    /// <summary>
    /// A file's version, read from the image's own resource records
    /// rather than asked of Windows. An image that is not a PE file, or
    /// carries no version, gives an empty answer.
    /// </summary>
    public static string FileVersionOnDisk(string path)
    {
        // Sharing write and delete lets the file be read while another process still holds it
        // open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                      FileShare.Read | FileShare.Write | FileShare.Delete);
        using var br = new BinaryReader(fs);
        long len = fs.Length;
        // Less than 64 bytes cannot hold the DOS header, whose last field at 0x3C points to the PE
        // header.
        if (len < 64) return "";
        // 0x5A4D is "MZ" read little-endian.
        if (U16(0) != 0x5A4D) return "";
        // This is an offset into the file, not an RVA; U32 throws if it points past the end.
        long pe = U32(0x3C);
        // 0x00004550 is "PE\0\0".
        if (U32(pe) != 0x00004550) return "";

        // The section count and optional header size come from the COFF header right after the
        // signature.
        int sections = U16(pe + 6);
        int opt      = U16(pe + 20);
        // The optional header begins 24 bytes past the signature: 4 for the signature and 20 for
        // the COFF header.
        long opts    = pe + 24;
        int rvaAt;
        switch (U16(opts))
        {
            // PE32 and PE32+ differ in where the data directories start, 96 and 112 bytes into the
            // optional header.
            case 0x10B: rvaAt = 96;  break;
            case 0x20B: rvaAt = 112; break;
            default:    return "";
        }
        // The four bytes before the directories hold their count; resources are directory 2, so
        // fewer than 3 means there are none.
        if (U32(opts + rvaAt - 4) < 3) return "";      // no resources
        // Each directory entry is 8 bytes, so entry 2's RVA sits 16 bytes in.
        uint rsrcRva = U32(opts + rvaAt + 16);   // the resource directory's RVA
        if (rsrcRva == 0) return "";

        var sects = new List<(uint VirtualAddress, uint VirtualSize, uint RawPointer)>();
        for (int i = 0; i < sections; i++)
        {
            // The section table follows the optional header directly; each header is 40 bytes.
            long s = opts + opt + i * 40;
            uint vsize = U32(s + 8), va = U32(s + 12),
                 rawSize = U32(s + 16), rawPtr = U32(s + 20);
            // The larger of virtual and raw size is used so an RVA in either part of a section
            // maps to the file.
            sects.Add((va, Math.Max(vsize, rawSize), rawPtr));
        }

        long rsrc = Offset(rsrcRva);

        // Type 16 (version info), first name, first language.
        if (Entry(rsrc, id: 16) is not { } typeDir) return "";
        // Only the first name and first language are read, so a file with several versions reports
        // the first one listed.
        if (Entry(typeDir, id: null) is not { } nameDir) return "";
        if (Entry(nameDir, id: null) is not { } langDir) return "";

        // The data entry holds an RVA, not a resource-relative offset, so it goes through the
        // section map.
        long vi = Offset(U32(langDir));
        uint dsize = U32(langDir + 4);
        // The scan is capped at 64 KiB so a damaged size cannot make it walk the whole file.
        long viEnd = vi + Math.Min(dsize, 65536);
        uint fileMs = 0, fileLs = 0;
        // The fixed-info block is found by its signature on a 4-byte step rather than by walking
        // the VS_VERSIONINFO tree.
        while (vi + 16 <= viEnd)
        {
            // FileVersionMS is at +8 and FileVersionLS at +12 past the signature. With no
            // signature found, both stay zero and the result is empty.
            if (U32(vi) == 0xFEEF04BD)
            {
                fileMs = U32(vi + 8);
                fileLs = U32(vi + 12);
                break;
            }
            vi += 4;
        }

        var v = new Version((int)(fileMs >>> 16), (int)(fileMs & 0xffff),
                            (int)(fileLs >>> 16), (int)(fileLs & 0xffff));
        return v != new Version(0, 0, 0, 0) ? v.ToString() : "";

        uint U32(long at)
        {
            // Every read is bounds-checked, so a damaged image throws InvalidDataException rather
            // than reading outside the file.
            if (at < 0 || at + 4 > len) throw new InvalidDataException("past the end");
            fs.Position = at;
            return br.ReadUInt32();
        }
        ushort U16(long at)
        {
            if (at < 0 || at + 2 > len) throw new InvalidDataException("past the end");
            fs.Position = at;
            return br.ReadUInt16();
        }
        long Offset(uint rva)
        {
            foreach (var s in sects)
                if (rva >= s.VirtualAddress && rva < s.VirtualAddress + s.VirtualSize)
                    return s.RawPointer + (rva - s.VirtualAddress);
            throw new InvalidDataException("an address outside every section");
        }
        // One entry of a resource directory: the subdirectory it names, or
        // the first one when `id` is null.
        long? Entry(long dir, uint? id)
        {
            // Named entries come before id entries, and only id entries can match a wanted id.
            int named = U16(dir + 12), ids = U16(dir + 14);
            for (int i = 0; i < named + ids; i++)
            {
                long e = dir + 16 + i * 8;
                if (id is { } wanted && (i < named || U32(e) != wanted)) continue;
                // The high bit marks a subdirectory; its offset is relative to the start of the
                // resource section.
                return rsrc + (U32(e + 4) & 0x7fffffff);
            }
            return null;
        }
    }

    // ---------- the Win32 verifier ----------

    /// <summary>
    /// Asks Windows. Returns the verification's result code and the
    /// certificate of the file's signer.
    /// </summary>
    private static (uint code, X509Certificate2? signer) Verify(string path)
    {
        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pcwszFilePath = path,
        };
        // Both structures live in unmanaged memory because Windows writes the state handle back
        // into the data block.
        nint filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        nint dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        var action = GenericVerifyV2;
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct            = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice          = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice       = WTD_CHOICE_FILE,
                pFile               = filePtr,
                dwStateAction       = WTD_STATEACTION_VERIFY,
                dwProvFlags         = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT,
            };
            Marshal.StructureToPtr(data, dataPtr, false);

            // The HRESULT is cast to uint to match the hex codes used in Signature and Describe.
            uint code = (uint)WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, dataPtr);

            X509Certificate2? signer = null;
            try
            {
                var result = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
                // Each step can yield null, and then the signer stays null rather than throwing.
                nint prov = result.hWVTStateData == 0
                    ? 0 : WTHelperProvDataFromStateData(result.hWVTStateData);
                nint sgnr = prov == 0 ? 0 : WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                if (sgnr != 0)
                {
                    // Offsets 12 and 16 are fields of CRYPT_PROVIDER_SGNR read by fixed position;
                    // they hold for 64-bit layout only.
                    int certCount = Marshal.ReadInt32(sgnr, 12);
                    nint chain    = Marshal.ReadIntPtr(sgnr, 16);
                    // The second pointer-sized slot is taken as the signer's certificate within
                    // the chain.
                    nint cert     = certCount > 0 && chain != 0
                        ? Marshal.ReadIntPtr(chain, IntPtr.Size) : 0;
                    if (cert != 0)
                        signer = new X509Certificate2(cert);
                }
            }
            finally
            {
                // Windows' state for the check is released once it is done.
                var done = Marshal.PtrToStructure<WINTRUST_DATA>(dataPtr);
                // The same block is sent back with CLOSE so Windows frees the state it kept in
                // hWVTStateData.
                done.dwStateAction = WTD_STATEACTION_CLOSE;
                Marshal.StructureToPtr(done, dataPtr, false);
                WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, dataPtr);
            }

            return (code, signer);
        }
        finally
        {
            // This frees the path string StructureToPtr allocated for the file info, before the
            // block itself is freed.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(dataPtr);
        }
    }

    // Values from WinTrust.h.
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;
    /// <summary>
    /// The root is left out of revocation checking, since roots carry no revocation information.
    /// </summary>
    private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;

    /// <summary>
    /// -1 as the window handle means no interactive window.
    /// </summary>
    private static nint INVALID_HANDLE_VALUE => new(-1);

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionID, nint pWVTData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint hStateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint   cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public nint   hFile;
        public nint   pgKnownSubject;
    }

    // Every field not set here is zero, which Windows takes as the
    // default for it.
    private struct WINTRUST_DATA
    {
        public uint   cbStruct;
        public nint   pPolicyCallbackData;
        public nint   pSIPClientData;
        public uint   dwUIChoice;
        public uint   fdwRevocationChecks;
        public uint   dwUnionChoice;
        public nint   pFile;
        public uint   dwStateAction;
        public nint   hWVTStateData;
        public nint   pwszURLReference;
        public uint   dwProvFlags;
        public uint   dwUIContext;
        public nint   pSignatureSettings;
    }

    // ---------- the certificate's name ----------

    /// <summary>
    /// The two fields a maker's certificate is about, read out of the
    /// name: <c>O</c> is the company, <c>C</c> the country. More than one
    /// of a kind are joined with <c>" + "</c>.
    /// </summary>
    private static (string Org, string Country) Fields(X500DistinguishedName name)
    {
        var orgs      = new List<string>();
        var countries = new List<string>();
        foreach (var rdn in name.EnumerateRelativeDistinguishedNames(reversed: true))
        {
            string  type  = rdn.GetSingleElementType().Value!;
            string? value = rdn.GetSingleElementValue();
            if (type == "2.5.4.10") orgs.Add(value ?? "");
            else if (type == "2.5.4.6") countries.Add(value ?? "");
        }
        // No field at all gives the empty string.
        return (orgs.Count == 1 ? orgs[0] : string.Join(" + ", orgs),
                countries.Count == 1 ? countries[0] : string.Join(" + ", countries));
    }

    /// <summary>What a verification's result code means, phrased.</summary>
    private static string Describe(uint code) => code switch
    {
        0x800B0100 => "it is not signed",
        0x80096010 => "its signature does not match its contents — it has been changed",
        0x80092013 => "whether its certificate was revoked could not be checked (offline)",
        0x800B0101 => "its certificate had expired when it was signed, and it has no timestamp",
        0x800B0109 => "its signature does not lead to a trusted root",
        0x80096019 => "its signature is malformed",
        0x800B010A => "its signature's chain is incomplete",
        0x800B010C => "its certificate has been REVOKED",
        0x800B010E => "whether its certificate was revoked could not be checked",
        0x800B0111 => "its publisher is explicitly distrusted on this machine",
        0x800B0004 => "it is not signed in a way Windows recognises",
        _          => $"its signature is not valid (0x{code:X8})",
    };
}
