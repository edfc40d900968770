/*
 * Downloads and installs the latest release of a Windows application. A JSON manifest is fetched
 * over HTTPS and validated, and the installer it names is streamed into a fresh temp folder. The
 * installer is then hashed and signature-checked while held open under a read-only share lock, and
 * launched with setup arguments. Main parses the command line, refuses unsupported Windows,
 * normalizes the install folder, then runs either RunSilent or a SetupWindow. Both call Engine's
 * FetchLatest, CreateWorkFolder, Download, VerifyAndLock, StartSetup and Cleanup in that order.
 * Failures travel as SetupFailure, whose FailureKind picks both an exit code and a localized
 * message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FendeVo.WebSetup
{
    // -------------------------------------------------------------------------
    // Release manifest returned by the update server
    // -------------------------------------------------------------------------
    [DataContract]
    public sealed class ReleaseInfo
    {
        /// <summary>
        /// Each property maps to one JSON key of the manifest's latest object; FetchLatest checks
        /// Version, Url, Size, Sha256 and Signature before handing the object on, and Version also
        /// ends up in the downloaded file name and in the signed payload.
        /// </summary>
        [DataMember(Name = "version")]   public string Version { get; set; }
        [DataMember(Name = "url")]       public string Url { get; set; }
        /// <summary>
        /// Size is the exact byte count Download expects: a transfer that runs past it or ends
        /// short of it fails.
        /// </summary>
        [DataMember(Name = "size")]      public long Size { get; set; }
        /// <summary>
        /// Sha256 may use either letter case; VerifyAndLock compares it case-insensitively and the
        /// signature is checked over its lowercase form.
        /// </summary>
        [DataMember(Name = "sha256")]    public string Sha256 { get; set; }
        [DataMember(Name = "signature")] public string Signature { get; set; }
    }

    /// <summary>
    /// Only the latest key is read; when it is absent the serializer leaves Latest null, which
    /// FetchLatest reports as NoRelease.
    /// </summary>
    [DataContract]
    sealed class Manifest
    {
        [DataMember(Name = "latest")] public ReleaseInfo Latest { get; set; }
    }

    // -------------------------------------------------------------------------
    // Localized failure while fetching/downloading/verifying
    // -------------------------------------------------------------------------
    public enum FailureKind { Network, NoRelease, Signature, Disk, Launch }

    /// <summary>
    /// The Kind lets callers choose a localized sentence (SetupWindow.Explain) and an exit code
    /// (Program.ExitCodeFor) without parsing text, while Message keeps the untranslated detail that
    /// is logged and shown under that sentence.
    /// </summary>
    public sealed class SetupFailure : Exception
    {
        public FailureKind Kind { get; }

        public SetupFailure(FailureKind kind, string detail, Exception inner = null) :
            base(detail, inner) { Kind = kind; }
    }

    // -------------------------------------------------------------------------
    // Engine: fetch the release manifest, download, verify and install silently
    // -------------------------------------------------------------------------
    public static class Engine
    {
        /// <summary>
        /// Built-in manifest address; EffectiveManifestUrl may replace it for the current run.
        /// </summary>
        public const string ManifestUrl = "https://taldavik.example/office/api/manifest.json";
        /// <summary>
        /// Manual download page, offered after any failure and on unsupported systems.
        /// </summary>
        public const string PageUrl = "https://taldavik.example/office/";
        public const string Website = "https://taldavik.example";

        // Public keys trusted to sign releases; a signature from either one is accepted.
        public const string ReleasePublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXSjzXUOQ/LgAupMzJCQNytd+BZaRwafJixpx9FX1LW4jyHov1tOAxAi86oetJjZFXeVbutcMCa52lXxcX42CXw==";
        public const string BackupPublicKey =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE8SeJ06fZgIVTGrCRRKL2z2z059+TTq+9/JeBIBsdtvtVU06sJ4oHaYL3dehfpGNrbBEujY3UI0Jqzi1eYAw7Sg==";

        // Rollback guard: releases older than 2.0.1 are refused
        public static readonly Version MinimumVersion = new Version(2, 0, 1);
        /// <summary>
        /// 1 GiB (1,073,741,824 bytes), applied to the announced size, to Content-Length and to the
        /// bytes actually received.
        /// </summary>
        const long MaxSize = 1024L * 1024 * 1024;

        // One-way switch: after a secure channel failure, fall back to the system
        // default protocols once for the whole run
        static bool _tlsFallbackUsed;

        /// <summary>
        /// Exactly three dot-separated numeric parts with bounded digit counts, so new Version(...)
        /// in FetchLatest cannot fail on format or overflow; \z anchors the true end, where $ would
        /// also accept a trailing newline.
        /// </summary>
        static readonly Regex VersionPattern = new Regex(@"^[0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,6}\z",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// 64 hex digits, the length of a SHA-256 digest written in hex.
        /// </summary>
        static readonly Regex Sha256Pattern = new Regex(@"^[0-9a-fA-F]{64}\z",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Runs once before Engine is first used, so every request is made with TLS 1.2 added; |=
        /// keeps whatever protocols the runtime already enables, and the empty catch lets the setup
        /// start even if the assignment throws.
        /// </summary>
        static Engine()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }

            // Windows 11 (build 22000 and later) also supports TLS 1.3
            try
            {
                // TLS 1.3 is added only on build 22000 and later; if the runtime rejects the Tls13
                // value, the catch leaves the earlier setting in place.
                if (Environment.OSVersion.Version.Build >= 22000)
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
            }
            catch { }
        }

        // Manifest address for the current run. TALDAVIK_UPDATE_URL can point at a
        // different HTTPS host or at a loopback HTTP mock; anything else is ignored
        public static string EffectiveManifestUrl
        {
            get
            {
                // An unset variable gives null, which IsAllowedUrl rejects, so the built-in
                // address is used.
                string o = Environment.GetEnvironmentVariable("TALDAVIK_UPDATE_URL");
                // The override is accepted on the same terms as a download address: over HTTPS,
                // or over HTTP on a loopback host. Otherwise the built-in address is used.
                return IsAllowedUrl(o) ? o : ManifestUrl;
            }
        }

        /// <summary>
        /// A new request is built for every attempt, because an HttpWebRequest cannot be sent
        /// twice; Open calls this once per try.
        /// </summary>
        static HttpWebRequest NewRequest(Uri u, int timeoutMs)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(u);
            r.UserAgent = "FendeVoWebSetup/1.0 (Windows NT " +
                          Environment.OSVersion.Version.Major + "." + Environment.OSVersion.Version.Minor + ")";
            r.Timeout = timeoutMs;         // whole request/response
            // ReadWriteTimeout bounds each read of the response body at 60 s, separately from the
            // whole-request timeout passed in by the caller.
            r.ReadWriteTimeout = 60000;
            // Redirects are followed here without checking each hop's scheme; Download therefore
            // checks the final ResponseUri afterwards.
            r.AllowAutoRedirect = true;
            r.MaximumAutomaticRedirections = 5;
            // Without decompression, the bytes counted and hashed are exactly the bytes the server
            // sent, which is what Size and Sha256 describe.
            r.AutomaticDecompression = DecompressionMethods.None;
            // Bypasses the local request cache so a repeated run never reuses an older manifest or
            // installer.
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            // The request is deliberately not proxy-disabled: enterprise PCs may
            // require the system proxy to reach the update server
            try
            {
                IWebProxy proxy = WebRequest.GetSystemWebProxy();
                // Default credentials let an authenticating system proxy accept the request as the
                // signed-in user; if anything here throws, the request keeps its default proxy
                // setting.
                proxy.Credentials = CredentialCache.DefaultCredentials;
                r.Proxy = proxy;
            }
            catch { }
            return r;
        }

        /// <summary>
        /// Returns the response, retrying once with the system default protocols if the first TLS
        /// handshake fails; once _tlsFallbackUsed is set, later calls never retry. The token
        /// registration aborts the request, so a cancel makes GetResponse or a pending body read
        /// throw.
        /// </summary>
        static HttpWebResponse Open(Uri u, int timeoutMs, CancellationToken ct)
        {
            int attempt = 0;
            while (true)
            {
                HttpWebRequest req = NewRequest(u, timeoutMs);
                // Abort the request as soon as the token fires. On success the registration is kept,
                // so a cancel also aborts a read of the response body that has stalled.
                CancellationTokenRegistration reg = ct.Register(() => { try { req.Abort(); } catch { } });
                try { return (HttpWebResponse)req.GetResponse(); }
                catch (WebException ex)
                {
                    // A failed request has no body to read, so its registration is released here
                    reg.Dispose();
                    // Retry only on the first attempt, only if no earlier call has fallen back,
                    // and never after a cancel, whose abort also surfaces as a WebException.
                    if (attempt == 0 && !_tlsFallbackUsed && !ct.IsCancellationRequested &&
                        ex.Status == WebExceptionStatus.SecureChannelFailure)
                    {
                        _tlsFallbackUsed = true;
                        bool restored = false;
                        // Assignment replaces the flags set by the static constructor and hands
                        // protocol choice to the OS; ServicePointManager settings are
                        // process-wide, so this holds for every later request of the run.
                        try { ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault; restored = true; }
                        catch { }
                        // If the protocol setting cannot be changed, a retry would fail the same
                        // way, so the original exception is rethrown.
                        if (!restored) throw;
                        attempt++;
                        continue;
                    }
                    throw;
                }
            }
        }

        public static bool IsAllowedUrl(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) &&
                   (u.Scheme == Uri.UriSchemeHttps ||
                    (u.Scheme == Uri.UriSchemeHttp && u.IsLoopback));
        }

        /// <summary>
        /// The manifest is read and parsed, then checked in a fixed order: a release present
        /// (NoRelease), version format and minimum, download URL scheme, hash and signature
        /// present, size in range. Every check after the first reports the Signature kind, so a
        /// malformed manifest ends with exit code 5.
        /// </summary>
        public static ReleaseInfo FetchLatest(CancellationToken ct)
        {
            // NoCacheNoStore does not bypass any HTTP heuristic cache between our PC and
            // the origin server (a stale manifest would misreport "your version is current"
            // on repeat checks), so bust downstream caches too
            string fetchUrl = EffectiveManifestUrl;
            fetchUrl += (fetchUrl.Contains("?") ? "&" : "?") + "v=web-setup";
            try
            {
                // The manifest request gets 20 s, against 30 s for the installer request in
                // Download.
                using (HttpWebResponse resp = Open(new Uri(fetchUrl), 20000, ct))
                using (Stream s = resp.GetResponseStream())
                {
                    // Manifest size cap: 4 MB
                    const long ManifestMax = 4L * 1024 * 1024;
                    using (MemoryStream body = new MemoryStream())
                    {
                        // At most 4 MB is buffered before parsing, so an oversized reply fails as
                        // Network instead of growing memory without end.
                        CopyLimited(s, body, ManifestMax, ct);
                        body.Position = 0;
                        DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Manifest));
                        Manifest m;
                        // A body that does not parse as the expected JSON counts as a Network
                        // failure (exit code 4), not a Signature one.
                        try { m = (Manifest)ser.ReadObject(body); }
                        catch (Exception ex) { throw new SetupFailure(FailureKind.Network, "unreadable manifest", ex); }
                        ReleaseInfo rel = m != null ? m.Latest : null;
                        if (rel == null || string.IsNullOrEmpty(rel.Version))
                            throw new SetupFailure(FailureKind.NoRelease, "no release", null);

                        if (!VersionPattern.IsMatch(rel.Version))
                            throw new SetupFailure(FailureKind.Signature, "invalid version number in the manifest", null);
                        // Version compares numerically part by part: 2.0.1 and 10.0.0 pass, 2.0.0
                        // and 1.9.99 are refused.
                        if (new Version(rel.Version) < MinimumVersion)
                            throw new SetupFailure(FailureKind.Signature, "version older than " + MinimumVersion.ToString(3) + " refused", null);
                        if (!IsAllowedUrl(rel.Url))
                            throw new SetupFailure(FailureKind.Signature, "download address is not HTTPS", null);
                        if (string.IsNullOrEmpty(rel.Sha256) || !Sha256Pattern.IsMatch(rel.Sha256) ||
                            string.IsNullOrEmpty(rel.Signature))
                            throw new SetupFailure(FailureKind.Signature, "release is not signed", null);
                        // Size must lie between 1 byte and 1 GiB; Download relies on it being
                        // positive as its fallback progress total.
                        if (rel.Size <= 0 || rel.Size > MaxSize)
                            throw new SetupFailure(FailureKind.Signature, "invalid size", null);
                        return rel;
                    }
                }
            }
            catch (SetupFailure) { throw; }
            catch (Exception ex) when (ct.IsCancellationRequested)
            { throw new OperationCanceledException("cancelled", ex, ct); }
            catch (WebException ex) { throw new SetupFailure(FailureKind.Network, ex.Message, ex); }
            catch (IOException ex) { throw new SetupFailure(FailureKind.Network, ex.Message, ex); }
        }

        /// <summary>
        /// Copies 80 KB chunks until end of stream, adding each chunk to the running total before
        /// writing it. A body of exactly limit bytes passes, and one more byte fails before the
        /// crossing chunk is written. Cancellation is checked after every read.
        /// </summary>
        static void CopyLimited(Stream s, Stream dst, long limit, CancellationToken ct)
        {
            byte[] buf = new byte[81920];
            int n;
            long total = 0;
            while ((n = s.Read(buf, 0, buf.Length)) > 0)
            {
                ct.ThrowIfCancellationRequested();
                total += n;
                if (total > limit) throw new SetupFailure(FailureKind.Network, "response too large", null);
                dst.Write(buf, 0, n);
            }
        }

        /// <summary>
        /// Returns a new, uniquely named folder under the user temp directory for one run; the
        /// caller passes it to Cleanup in a finally block. Removing older folders is best effort
        /// and never stops the setup.
        /// </summary>
        public static string CreateWorkFolder()
        {
            string tmp = Path.GetTempPath();
            // Sweep up abandoned work folders (e.g. closed window or power loss during
            // install) so they do not pile up, but only after 24 hours
            try
            {
                foreach (string old in Directory.GetDirectories(tmp, "FendeVo-Setup-*"))
                {
                    try
                    {
                        // Age is judged by creation time, so a folder created less than 24 hours
                        // ago is kept, including one belonging to another run in progress.
                        if (Directory.GetCreationTimeUtc(old) < DateTime.UtcNow.AddDays(-1))
                            Directory.Delete(old, true);
                    }
                    catch { }
                }
            }
            catch { }
            // Up to five fresh names are tried, skipping only names that already exist; an error
            // while creating the folder fails at once as Disk.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                string dir = Path.Combine(tmp, "FendeVo-Setup-" + Guid.NewGuid().ToString("N"));
                if (Directory.Exists(dir)) continue;
                try { Directory.CreateDirectory(dir); return dir; }
                catch (Exception ex) { throw new SetupFailure(FailureKind.Disk, ex.Message, ex); }
            }
            throw new SetupFailure(FailureKind.Disk, "cannot create a temporary folder", null);
        }

        /// <summary>
        /// Compares the HResult with the 0x8007-wrapped Win32 disk-full codes; Download uses it to
        /// report Disk instead of Network.
        /// </summary>
        static bool IsDiskFull(Exception ex)
        {
            int hr = ex.HResult;
            return hr == unchecked((int)0x80070070) || // ERROR_DISK_FULL
                   hr == unchecked((int)0x80070027);   // ERROR_HANDLE_DISK_FULL
        }

        /// <summary>
        /// VerifyAndLock waits and retries the open only when the HResult is one of these two
        /// codes.
        /// </summary>
        static bool IsSharingViolation(Exception ex)
        {
            int hr = ex.HResult;
            return hr == unchecked((int)0x80070020) || // ERROR_SHARING_VIOLATION
                   hr == unchecked((int)0x80070021);   // ERROR_LOCK_VIOLATION
        }

        /// <summary>
        /// Streams the installer into dir, naming it after the version, and returns its path. The
        /// final address after redirects must still pass IsAllowedUrl, and the byte count may never
        /// exceed Size or the 1 GiB cap and must equal Size at the end. On any failure the partial
        /// file is deleted first.
        /// </summary>
        public static string Download(ReleaseInfo r, string dir, Action<long, long> progress, CancellationToken ct)
        {
            string file = Path.Combine(dir, "DalleLia_" + r.Version + ".exe");
            try
            {
                using (HttpWebResponse resp = Open(new Uri(r.Url), 30000, ct))
                {
                    if (!IsAllowedUrl(resp.ResponseUri.AbsoluteUri))
                        throw new SetupFailure(FailureKind.Signature, "redirected to a non-HTTPS address", null);
                    // Content-Length is preferred for progress; when the server sends none (-1)
                    // the announced Size is used. FetchLatest guarantees Size is positive, so
                    // SetupWindow's percentage never divides by zero.
                    long total = resp.ContentLength > 0 ? resp.ContentLength : r.Size;
                    // A Content-Length above the cap fails before any byte is written.
                    if (total > MaxSize) throw new SetupFailure(FailureKind.Signature, "file too large", null);
                    using (Stream s = resp.GetResponseStream())
                    using (FileStream fs = OpenOutput(file))
                    {
                        byte[] buf = new byte[65536];
                        long transferred = 0;
                        int n;
                        // Reports 0 of total first so the UI resets before the first chunk
                        // arrives.
                        if (progress != null) progress(0, total);
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            transferred += n;
                            // The stream is cut off as soon as it runs past the announced size or
                            // past the global cap.
                            if (transferred > MaxSize || transferred > r.Size)
                                throw new SetupFailure(FailureKind.Signature, "file larger than announced", null);
                            fs.Write(buf, 0, n);
                            if (progress != null) progress(transferred, total);
                        }
                        // Example: with Size 5,000,000 and a connection that closes after
                        // 4,800,000 bytes, this raises a Network failure reading "incomplete
                        // download (4800000 of 5000000 bytes)".
                        if (transferred != r.Size)
                            throw new SetupFailure(FailureKind.Network,
                                string.Format("incomplete download ({0} of {1} bytes)", transferred, r.Size), null);
                    }
                }
                return file;
            }
            catch (Exception ex)
            {
                // Deleting before classifying means a failed or cancelled download leaves no
                // partial installer behind, whatever kind is reported.
                TryDelete(file);
                // Order matters: a SetupFailure keeps its kind; a cancel is reported as such even
                // though the abort surfaced as a WebException or IOException; and disk-full is
                // tested before the general IOException case because it is itself an IOException.
                if (ex is SetupFailure) throw;
                if (ct.IsCancellationRequested) throw new OperationCanceledException("cancelled", ex, ct);
                if (IsDiskFull(ex)) throw new SetupFailure(FailureKind.Disk, ex.Message, ex);
                if (ex is WebException || ex is IOException) throw new SetupFailure(FailureKind.Network, ex.Message, ex);
                throw;
            }
        }

        /// <summary>
        /// FileMode.Create truncates any earlier file of the same name, FileShare.None keeps other
        /// handles out while writing, and open errors become Disk.
        /// </summary>
        static FileStream OpenOutput(string path)
        {
            try { return new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new SetupFailure(FailureKind.Disk, ex.Message, ex);
            }
        }

        // Verify the manifest SHA-256 together with the Taldavik signature, then keep the installer locked so nothing can change the bits after this check
        public static FileStream VerifyAndLock(string path, ReleaseInfo r, CancellationToken ct)
        {
            // An antivirus scanner can hold a transient lock right after download,
            // so retry the open for a bounded period first.
            FileStream lockedHandle = null;
            // Up to 40 sharing-violation retries of 250 ms, about 10 s in all; at the 41st
            // violation the filter fails, the next catch takes it, and it becomes Disk.
            int attempt = 0;
            while (lockedHandle == null)
            {
                try
                {
                    // FileShare.Read lets other processes, including the launched installer, read
                    // the file while this handle is open, but refuses any handle that would write
                    // or delete it.
                    lockedHandle = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                }
                catch (IOException ex) when (IsSharingViolation(ex) && attempt < 40)
                {
                    ct.ThrowIfCancellationRequested();
                    Thread.Sleep(250);
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    throw new SetupFailure(FailureKind.Disk, ex.Message, ex);
                }
                attempt++;
            }
            try
            {
                string actual;
                // The hash is taken through the same handle that is returned, in 1 MB blocks;
                // TransformFinalBlock with zero bytes only completes the computation.
                using (SHA256Cng hasher = new SHA256Cng())
                {
                    byte[] buf = new byte[1048576];
                    int n;
                    while ((n = lockedHandle.Read(buf, 0, buf.Length)) > 0)
                    {
                        ct.ThrowIfCancellationRequested();
                        hasher.TransformBlock(buf, 0, n, null, 0);
                    }
                    hasher.TransformFinalBlock(buf, 0, 0);
                    // Hex yields lowercase digits, which is the form the signed payload uses.
                    actual = Hex(hasher.Hash);
                }
                if (!string.Equals(actual, r.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new SetupFailure(FailureKind.Signature, "SHA-256 mismatch", null);
                // The signature covers version and hash together, so it only verifies when both
                // match what was signed.
                if (!VerifySignature(r.Version, actual, r.Signature))
                    throw new SetupFailure(FailureKind.Signature, "invalid Taldavik signature", null);
                // The handle is returned open; the caller must hold it until StartSetup has
                // started the installer, as the using blocks in Work and RunSilent do.
                return lockedHandle;
            }
            catch
            {
                // On any failure, a cancel included, the lock is released before the exception
                // moves on.
                lockedHandle.Dispose();
                throw;
            }
        }

        // Signed payload: "FendeVo|{version}|{lowercase sha256}"
        public static bool VerifySignature(string version, string sha256Hex, string signatureB64)
        {
            // Either key is enough; each check returns false instead of throwing, so a malformed
            // key or signature simply moves on to the second key.
            return VerifySignature(ReleasePublicKey, version, sha256Hex, signatureB64) ||
                   VerifySignature(BackupPublicKey, version, sha256Hex, signatureB64);
        }

        /// <summary>
        /// Rebuilds a CNG public key blob from a DER-encoded P-256 key and converts the DER
        /// signature to raw form. It then hashes the payload with SHA-256 and verifies it. Any
        /// exception, such as invalid Base64 in the key or signature, counts as not verified.
        /// </summary>
        static bool VerifySignature(string publicKey, string version, string sha256Hex, string signatureB64)
        {
            try
            {
                byte[] der = Convert.FromBase64String(publicKey);
                // ECC P-256 SubjectPublicKeyInfo: 27-byte header followed by the raw X||Y point
                byte[] spkiHeader = new byte[] { 0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE,
                                                 0x3D, 0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D,
                                                 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04 };
                // The key must be exactly the fixed header plus 64 point bytes (91 bytes), with
                // the header matching byte for byte; any other encoding is refused.
                if (der.Length != spkiHeader.Length + 64) return false;
                for (int i = 0; i < spkiHeader.Length; i++)
                    if (der[i] != spkiHeader[i]) return false;

                // CNG ECC public blob layout: a 4-byte magic, a 4-byte key length of 32, then X
                // and Y at 32 bytes each; BitConverter writes the integers little-endian, as
                // Windows hardware is.
                byte[] blob = new byte[8 + 64];
                BitConverter.GetBytes((uint)0x31534345).CopyTo(blob, 0); // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                BitConverter.GetBytes((uint)32).CopyTo(blob, 4);
                Buffer.BlockCopy(der, spkiHeader.Length, blob, 8, 64);

                // Invalid Base64 throws and ends in the outer catch; a signature that is valid
                // Base64 but not the expected structure returns null here.
                byte[] sig = DerToP1363(Convert.FromBase64String(signatureB64));
                if (sig == null) return false;

                byte[] hash;
                using (SHA256Cng sha = new SHA256Cng())
                    hash = sha.ComputeHash(Encoding.UTF8.GetBytes("FendeVo|" + version + "|" + sha256Hex.ToLowerInvariant()));

                // VerifyHash takes the digest computed just above, so the payload is not hashed a
                // second time.
                using (CngKey key = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(key))
                    return ecdsa.VerifyHash(hash, sig);
            }
            catch { return false; }
        }

        // Convert an ECDSA P-256 SEQUENCE { r, s } (tags 0x30/0x02 with short- or long-form
        // lengths) into fixed-width 32-byte IEEE P1363 r||s. Tag values are checked so that only a
        // bare INTEGER is accepted, and each component must fit after stripping optional leading zero padding
        // (ECDsaCng.VerifyHash expects a raw P1363 signature).
        internal static byte[] DerToP1363(byte[] der)
        {
            // p is a read cursor. Example of the usual layout: 30 44 02 20 <32 bytes r> 02 20 <32
            // bytes s> is 70 bytes, 0x44 = 68 covers everything after the length byte, and each
            // part is copied unchanged.
            int p = 0;
            // 8 bytes is the smallest well-formed pair, 30 06 02 01 r 02 01 s with one-byte
            // integers.
            if (der.Length < 8 || der[p++] != 0x30) return null;
            int seqLen = der[p++];
            // The long form 0x81 is also accepted, with the length in the next byte.
            if (seqLen == 0x81) seqLen = der[p++];
            else if (seqLen > 0x80) return null; // 0x82 and above are not needed for a 32-byte P-256 signature pair
            // The sequence must end exactly at the end of the input; trailing or missing bytes
            // give null.
            if (p + seqLen != der.Length) return null;
            byte[] sig = new byte[64];
            for (int part = 0; part < 2; part++)
            {
                if (p + 2 > der.Length || der[p++] != 0x02) return null;
                int len = der[p++];
                // 33 bytes allows the single leading zero DER adds when a 32-byte value has its
                // top bit set, e.g. 02 21 00 <32 bytes>.
                if (len < 1 || len > 33 || p + len > der.Length) return null;
                int start = p, l = len;
                // Leading zeros are stripped only while more than 32 bytes remain, so that 33-byte
                // case becomes 32 bytes.
                while (l > 32 && der[start] == 0) { start++; l--; }
                if (l > 32) return null;
                // Shorter integers are right-aligned in their 32-byte half with zeros in front: a
                // 31-byte r lands at offset 1, and s always starts at offset 32 or later.
                Buffer.BlockCopy(der, start, sig, part * 32 + (32 - l), l);
                p += len;
            }
            // Both integers together must use every byte of the sequence.
            if (p != der.Length) return null;
            return sig;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, 64 characters for a SHA-256 digest.
        /// </summary>
        static string Hex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Starts the installer with its own folder as working directory and returns the process
        /// for the caller to wait on; a null from Process.Start and any other error both become
        /// Launch failures.
        /// </summary>
        public static Process StartSetup(string path, string arguments)
        {
            try
            {
                // Prefer CreateProcess over ShellExecute so the environment is inherited exactly;
                // fall back to ShellExecute only when CreateProcess reports elevation is required.
                ProcessStartInfo psi = new ProcessStartInfo(path, arguments)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(path) };
                try { return Process.Start(psi) ?? throw new SetupFailure(FailureKind.Launch, "process not started", null); }
                catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 740 /* ELEVATION_REQUIRED */)
                {
                    psi.UseShellExecute = true;
                    return Process.Start(psi) ?? throw new SetupFailure(FailureKind.Launch, "process not started", null);
                }
            }
            catch (SetupFailure) { throw; }
            catch (Exception ex) { throw new SetupFailure(FailureKind.Launch, ex.Message, ex); }
        }

        /// <summary>
        /// Deletes the work folder, retrying while deletion throws, up to 20 tries with 500 ms
        /// pauses, then gives up silently; null or empty does nothing, so a failure before
        /// CreateWorkFolder needs no special case.
        /// </summary>
        public static void Cleanup(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return;
            for (int i = 0; i < 20 && Directory.Exists(dir); i++)
            {
                try { Directory.Delete(dir, true); }
                catch { Thread.Sleep(500); }
            }
        }

        static void TryDelete(string f)
        {
            // Best effort only: the caller is already handling a failure, so errors here are
            // ignored.
            try { if (File.Exists(f)) File.Delete(f); } catch { }
        }

        public static void OpenUrl(string url)
        {
            // Diagnostic seam used by unattended UI tests: record the URL and do not
            // open a browser when TALDAVIK_WEBSETUP_OPENURL_LOG is present.
            string log = Environment.GetEnvironmentVariable("TALDAVIK_WEBSETUP_OPENURL_LOG");
            if (!string.IsNullOrEmpty(log))
            {
                try { File.AppendAllText(log, url + Environment.NewLine); } catch { }
                return;
            }
            // ShellExecute opens the address with the default handler; failures are ignored.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { }
        }

        /// <summary>
        /// Appends one line to a log file in the user temp folder, stamped with local time in the
        /// sortable s format; the catch means logging can never throw.
        /// </summary>
        public static void Log(string text)
        {
            try
            {
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "DalleLia.log"),
                    "[" + DateTime.Now.ToString("s") + "] web-setup: " + text + Environment.NewLine);
            }
            catch { }
        }
    }

    // -------------------------------------------------------------------------
    // SetupWindow: RunSilent's steps with progress, Cancel, Retry and a download link
    // -------------------------------------------------------------------------
    public sealed class SetupWindow : Form
    {
        /// <summary>
        /// Builds the installer arguments; Work calls it once per attempt, just before launching.
        /// </summary>
        readonly Func<string> _setupArguments;
        readonly Label _status = new Label { Location = new Point(12, 12), Size = new Size(410, 64) };
        readonly ProgressBar _bar = new ProgressBar { Location = new Point(12, 82), Size = new Size(410, 20) };
        readonly Button _button = new Button { Location = new Point(347, 114), Size = new Size(75, 25) };
        readonly LinkLabel _link = new LinkLabel { Location = new Point(12, 119), Size = new Size(325, 20) };
        /// <summary>
        /// Target of the link: Start sets it to the website and Fail to the manual download page.
        /// </summary>
        string _linkUrl;
        // Set while work runs; the button then cancels it, and otherwise retries
        CancellationTokenSource _cts;

        /// <summary>
        /// 0 installed, 1 installer exited nonzero, 2 cancelled, 4 to 6 from ExitCodeFor or 6 for
        /// an unexpected error; Main returns it. Closing the window after a failure keeps that
        /// failure's code.
        /// </summary>
        public int ExitCode { get; private set; }

        public SetupWindow(Func<string> setupArguments)
        {
            _setupArguments = setupArguments;
            Text = "FendeVo";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(434, 151);
            Controls.AddRange(new Control[] { _status, _bar, _button, _link });
            // _cts is set exactly while work runs, so one button serves as Cancel during work and
            // Retry after a failure.
            _button.Click += (s, e) => { if (_cts != null) _cts.Cancel(); else Start(); };
            _link.LinkClicked += (s, e) => Engine.OpenUrl(_linkUrl);
            // Closing by the title bar while work runs cancels it; the work then closes the window
            FormClosing += (s, e) => { if (_cts != null) { e.Cancel = true; _cts.Cancel(); } };
            // Work starts once the window is shown, so status updates have a window handle to post
            // to.
            Shown += (s, e) => Start();
        }

        void Start()
        {
            // A new source for each attempt; Finish and Fail set the field back to null.
            _cts = new CancellationTokenSource();
            CancellationToken ct = _cts.Token;
            _bar.Value = 0;
            _button.Text = Program.T("Hủy", "Cancel");
            _link.Text = _linkUrl = Engine.Website;
            // A background thread cannot keep the process alive after the window closes; every UI
            // change from it goes through Ui.
            new Thread(() => Work(ct)) { IsBackground = true }.Start();
        }

        // The same steps in the same order as Program.RunSilent, on a background thread
        void Work(CancellationToken ct)
        {
            // dir stays null until CreateWorkFolder succeeds, so Cleanup in finally does nothing
            // for earlier failures.
            string dir = null;
            Action done;
            try
            {
                Status(Program.T("Đang kiểm tra phiên bản mới...", "Checking for the latest version..."));
                ReleaseInfo rel = Engine.FetchLatest(ct);
                dir = Engine.CreateWorkFolder();
                string downloading = Program.T("Đang tải FendeVo " + rel.Version, "Downloading FendeVo " + rel.Version);
                Status(downloading + "...");
                // The callback runs on the work thread and posts each update to the UI thread.
                string file = Engine.Download(rel, dir, (got, total) => Ui(() =>
                {
                    // Example: got 31,457,280 of 125,829,120 bytes gives 25 percent and the text
                    // "30.0 of 120.0 MB"; Math.Min caps the bar at 100 if more bytes arrive than
                    // Content-Length announced.
                    _bar.Value = (int)Math.Min(100, got * 100 / total);
                    _status.Text = downloading + ": " + string.Format(Program.T("{0:0.0} trên {1:0.0} MB", "{0:0.0} of {1:0.0} MB"),
                        got / 1048576.0, total / 1048576.0);
                }), ct);
                Status(Program.T("Đang kiểm tra tệp cài đặt...", "Verifying the installer..."));
                Process p;
                // The verified file stays locked until the installer process has started; the lock
                // is released at the end of the using block, before waiting.
                using (Engine.VerifyAndLock(file, rel, ct))
                {
                    Status(Program.T("Đang cài đặt FendeVo " + rel.Version + "...", "Installing FendeVo " + rel.Version + "..."));
                    p = Engine.StartSetup(file, _setupArguments());
                }
                // The window is hidden while the installer runs; Finish closes it later.
                Ui(Hide);
                p.WaitForExit();
                Engine.Log("install of " + rel.Version + " finished with code " + p.ExitCode);
                // Any nonzero installer code becomes 1; the exact code is only written to the log.
                int code = p.ExitCode != 0 ? 1 : 0;
                done = () => Finish(code);
            }
            catch (OperationCanceledException)
            {
                Engine.Log("install cancelled");
                // Exit code 2 for a cancel, whether from the button or from closing the window.
                done = () => Finish(2);
            }
            catch (SetupFailure ex)
            {
                Engine.Log("install failed (" + ex.Kind + "): " + ex.Message);
                done = () => Fail(Explain(ex.Kind), ex.Message, Program.ExitCodeFor(ex.Kind));
            }
            catch (Exception ex)
            {
                Engine.Log("install failed: " + ex);
                // An unexpected error shows a generic sentence and takes exit code 6.
                done = () => Fail(Program.T("Không thể cài đặt FendeVo.", "FendeVo could not be installed."), ex.Message, 6);
            }
            finally { Engine.Cleanup(dir); }
            // The outcome is applied on the UI thread, where _cts is cleared and the button
            // changes meaning only after cleanup.
            Ui(done);
        }

        /// <summary>
        /// Gives one localized sentence per FailureKind; Launch and any other value fall to the
        /// default text.
        /// </summary>
        static string Explain(FailureKind kind)
        {
            switch (kind)
            {
                case FailureKind.Network:
                    return Program.T("Không kết nối được máy chủ cập nhật. Hãy kiểm tra kết nối mạng.",
                                     "The update server cannot be reached. Check your connection.");
                case FailureKind.NoRelease:
                    return Program.T("Hiện chưa có bản phát hành nào.", "No release is available right now.");
                case FailureKind.Signature:
                    return Program.T("Tệp tải về không vượt qua bước kiểm tra và đã bị xóa.",
                                     "The download failed verification and was deleted.");
                case FailureKind.Disk:
                    return Program.T("Không ghi được tệp tải về; có thể ổ đĩa đã đầy.",
                                     "The download cannot be written; the disk may be full.");
                default:
                    return Program.T("Không khởi động được trình cài đặt.", "The installer could not be started.");
            }
        }

        /// <summary>
        /// Clearing _cts first lets Close go through, since FormClosing only cancels a close while
        /// _cts is set.
        /// </summary>
        void Finish(int code)
        {
            _cts = null;
            ExitCode = code;
            Close();
        }

        /// <summary>
        /// The window stays open with the localized sentence above the raw detail; the button now
        /// reads Retry and calls Start again, and the link points at the manual download page.
        /// </summary>
        void Fail(string sentence, string detail, int code)
        {
            _cts = null;
            ExitCode = code;
            _status.Text = sentence + "\n" + detail;
            _button.Text = Program.T("Thử lại", "Retry");
            _link.Text = Program.T("Tải về thủ công: ", "Download by hand: ") + Engine.PageUrl;
            _linkUrl = Engine.PageUrl;
        }

        void Status(string text) { Ui(() => _status.Text = text); }

        // Runs on the UI thread, and not at all once the window is disposed
        void Ui(Action a)
        {
            // BeginInvoke throws InvalidOperationException when the window has no handle, such as
            // after it closed, and the update is then dropped; the IsDisposed check covers a
            // window disposed between posting and running.
            try { BeginInvoke((Action)(() => { if (!IsDisposed) a(); })); }
            catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Holds the entry point, command-line parsing, language choice, the installer argument string,
    /// the silent path and the exit-code mapping.
    /// </summary>
    static class Program
    {
        // -------------------------------------------------------------------------
        // Language switch: the UI is Vietnamese unless the language is English.
        // -------------------------------------------------------------------------
        public static bool Vi { get { return Lang != "en"; } }
        /// <summary>
        /// Returns the Vietnamese or English text for the current Lang; the caller builds both
        /// strings either way.
        /// </summary>
        public static string T(string vi, string en) { return Vi ? vi : en; }

        /// <summary>
        /// Returns the process exit code: 3 for unsupported Windows, 6 for an invalid --dir,
        /// otherwise the result of RunSilent or of the window. Arguments are read left to right, so
        /// a later --lang or --dir overrides an earlier one, and unknown ones are ignored. Windows
        /// Forms requires the single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            bool silent = false;
            string dir = null;
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                // /S must match exactly while --silent ignores case; --lang= accepts only en, and
                // any other value means vi, replacing the detected language.
                if (a.Equals("--silent", StringComparison.OrdinalIgnoreCase) || a.Equals("/S", StringComparison.Ordinal))
                    silent = true;
                else if (a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
                    Lang = a.Substring(7).ToLowerInvariant() == "en" ? "en" : "vi";
                else if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase))
                    dir = a.Substring(6);
                else if (a.Equals("--dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                    dir = args[++i];
            }

            // Both calls must come before any window or message box is created, including the
            // unsupported-system prompt below.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Windows 11 also reports major version 10, so both pass; 32-bit systems and earlier
            // versions are refused.
            if (!Environment.Is64BitOperatingSystem || Environment.OSVersion.Version.Major < 10)
            {
                Engine.Log("unsupported Windows " + Environment.OSVersion.VersionString);
                if (!silent && MessageBox.Show(
                        T("FendeVo cần Windows 10 hoặc Windows 11 bản 64-bit.\n\nMở trang taldavik.example/office để xem hướng dẫn?",
                          "FendeVo needs 64-bit Windows 10 or Windows 11.\n\nOpen taldavik.example/office for more information?"),
                        "FendeVo", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                    Engine.OpenUrl(Engine.PageUrl);
                // Exit code 3 in both modes; in silent mode the refusal is only logged.
                return 3;
            }

            // Normalize --dir once: the silent path and the installer must agree on the exact same folder
            string normalized = null;
            if (dir != null)
            {
                // An invalid folder stops the run before anything is downloaded, with exit code 6
                // whether or not a message was shown.
                normalized = NormalizeDirectory(dir);
                if (normalized == null)
                {
                    Engine.Log("invalid --dir \"" + dir + "\": a full path such as D:\\Apps\\FendeVo is required");
                    if (!silent)
                        MessageBox.Show(
                            T("Thư mục cài đặt không hợp lệ: \"" + dir + "\".\nHãy dùng đường dẫn đầy đủ, ví dụ D:\\Apps\\FendeVo.",
                              "Invalid install folder: \"" + dir + "\".\nUse a full path, for example D:\\Apps\\FendeVo."),
                            "FendeVo", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return 6;
                }
            }
            if (silent)
                return RunSilent(SetupArguments(true, normalized));

            using (SetupWindow f = new SetupWindow(() => SetupArguments(false, normalized)))
            {
                Application.Run(f);
                // ExitCode holds the result of the last finished or failed attempt when the window
                // closes.
                return f.ExitCode;
            }
        }

        // null means the path is not a full drive or UNC path; a valid answer carries no trailing separator unless it is a root
        internal static string NormalizeDirectory(string d)
        {
            // Spaces and surrounding quotes are removed before variables are expanded; a % that
            // remains means an unknown variable or a stray percent sign, and is refused.
            d = Environment.ExpandEnvironmentVariables((d ?? "").Trim().Trim('"').Trim());
            if (d.Length == 0 || d.IndexOf('"') >= 0 || d.IndexOf('%') >= 0) return null;
            // Example: C:\Apps\X\ passes as a drive path and comes back as C:\Apps\X, while C:\
            // stays C:\ because it equals its root; relative forms such as Apps or C:Apps are
            // refused.
            bool drive = d.Length >= 3 && char.IsLetter(d[0]) && d[1] == ':' && (d[2] == '\\' || d[2] == '/');
            // A UNC path must start with two backslashes and must not be a device path such as
            // \\?\ or \\.\.
            bool unc = d.StartsWith("\\\\", StringComparison.Ordinal) && d.Length > 2 && d[2] != '?' && d[2] != '.';
            if (!drive && !unc) return null;
            // GetFullPath resolves . and .. segments and turns forward slashes into backslashes;
            // any exception it throws makes the result null.
            try { d = Path.GetFullPath(d); } catch { return null; }
            string root = Path.GetPathRoot(d);
            return string.Equals(d, root, StringComparison.OrdinalIgnoreCase) ? d : d.TrimEnd('\\', '/');
        }

        internal static string SetupArguments(bool silent, string dir)
        {
            // Example: silent, English, folder D:\Apps\X gives --setup --web-setup --lang=en
            // --silent --dir "D:\Apps\X".
            return "--setup --web-setup --lang=" + Lang + (silent ? " --silent" : "") +
                   (dir != null ? " --dir " + Quote(dir) : "");
        }

        static string Quote(string s)
        {
            // A trailing backslash is doubled so the standard command-line parser does not read
            // the closing quote as escaped; D:\ becomes "D:\\".
            return "\"" + (s.EndsWith("\\", StringComparison.Ordinal) ? s + "\\" : s) + "\"";
        }

        /// <summary>
        /// Runs the same steps as SetupWindow.Work, with no cancellation and no progress. It
        /// returns 0 or 1 from the installer, 4 to 6 from ExitCodeFor, or 6 for anything
        /// unexpected. Removal of the work folder is attempted in finally.
        /// </summary>
        static int RunSilent(string setupArgs)
        {
            string dir = null;
            try
            {
                ReleaseInfo rel = Engine.FetchLatest(CancellationToken.None);
                dir = Engine.CreateWorkFolder();
                string file = Engine.Download(rel, dir, null, CancellationToken.None);
                Process p;
                // The lock is held only until the installer has started.
                using (Engine.VerifyAndLock(file, rel, CancellationToken.None))
                {
                    p = Engine.StartSetup(file, setupArgs);
                }
                p.WaitForExit();
                Engine.Log("silent install of " + rel.Version + " finished with code " + p.ExitCode);
                return p.ExitCode != 0 ? 1 : 0;
            }
            catch (SetupFailure ex)
            {
                Engine.Log("silent install failed (" + ex.Kind + "): " + ex.Message);
                return ExitCodeFor(ex.Kind);
            }
            catch (Exception ex)
            {
                Engine.Log("silent install failed: " + ex);
                return 6;
            }
            finally { Engine.Cleanup(dir); }
        }

        // 4=network, 5=signature, 6=disk/launch (distinct so automation can tell the causes apart)
        internal static int ExitCodeFor(FailureKind kind)
        {
            // NoRelease shares 4 with Network; Disk, Launch and any other value give 6.
            return kind == FailureKind.Network || kind == FailureKind.NoRelease ? 4 :
                   kind == FailureKind.Signature ? 5 : 6;
        }

        /// <summary>
        /// Supplies Lang's starting value; a --lang argument replaces it afterwards.
        /// </summary>
        static string DetectLanguage()
        {
            // Vietnamese when the UI or regional culture is Vietnamese, or when the clock
            // uses the SE Asia (UTC+7) time zone; English otherwise.
            try
            {
                if (CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "vi" ||
                    CultureInfo.CurrentCulture.TwoLetterISOLanguageName == "vi")
                    return "vi";
                // Both the zone id and its +7 hour base offset must match.
                if (TimeZoneInfo.Local.Id == "SE Asia Standard Time" &&
                    TimeZoneInfo.Local.BaseUtcOffset == TimeSpan.FromHours(7))
                    return "vi";
            }
            catch { }
            // English is also the answer when reading the culture or the time zone throws.
            return "en";
        }

        /// <summary>
        /// The static initializer runs no later than the first access to Lang, so an assignment
        /// from --lang in Main always replaces the detected value.
        /// </summary>
        public static string Lang = DetectLanguage();
    }
}
