/*
 * Runs the built setup program end to end and calls its Program, Engine and SetupWindow members
 * directly. Most tests start a local Python HTTP server that serves a manifest and one release
 * file, point the program at it through the TALDAVIK_UPDATE_URL variable, and then check the exit
 * code, the log text and what is left in the temp folder. Runs of the executable go through Mono
 * with a private TMPDIR, so its log and work folders land where the test reads them. The window
 * tests host SetupWindow on their own STA thread and poll its controls with a timer until it shows
 * Retry or a close condition holds. The exit codes checked here are 2 for a closed window, 3 for
 * unsupported Windows, 4 for a network failure, 5 for a failed verification and 6 for a bad --dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests set process-wide environment variables and Program.Lang, so they run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendeVo.WebSetup.Tests
{
    // The update-server stand-in (stubs/update_server.py) serving one release file
    sealed class UpdateServer : IDisposable
    {
        /// <summary>
        /// The python3 process behind this server; Dispose kills it, so each server lives only as
        /// long as its using block.
        /// </summary>
        readonly Process _server;
        public readonly string ManifestUrl;

        /// <summary>
        /// Each entry in sets is passed to the script as "--set key=value"; the tests use the
        /// sha256, url, signature and size keys. Runs against this fixed signature end with
        /// "invalid Taldavik signature".
        /// </summary>
        public UpdateServer(byte[] release, string version, params string[] sets)
        {
            string file = Path.Combine(WebSetupTests.NewTemp(), "release.exe");
            File.WriteAllBytes(file, release);
            // Every argument is wrapped in double quotes when joined below, so temp paths that
            // contain spaces still reach the script as single arguments.
            string[] args = new[] { Path.Combine(WebSetupTests.Repo, "stubs", "update_server.py"), file, version, "MEUCIQCsignatureNotByTaldavik" }
                .Concat(sets.SelectMany(s => new[] { "--set", s })).ToArray();
            _server = Process.Start(new ProcessStartInfo("python3", string.Join(" ", args.Select(a => "\"" + a + "\"")))
                { UseShellExecute = false, RedirectStandardOutput = true });
            // ReadLine blocks until the script prints its port as the first line of output, so the
            // URL works as soon as the constructor returns.
            ManifestUrl = "http://127.0.0.1:" + _server.StandardOutput.ReadLine() + "/office/api/manifest.json";
        }

        public void Dispose() { _server.Kill(); }
    }

    public class WebSetupTests
    {
        internal static readonly string Repo = FindRepo();
        /// <summary>
        /// 3000 bytes that cycle through 0 to 255 (the cast wraps, so i = 256 gives 0). The
        /// size=2990 case below announces 10 bytes fewer than this.
        /// </summary>
        static readonly byte[] Release = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();

        static string FindRepo()
        {
            // Walks up from the test binary's folder until it finds a folder that contains
            // "stubs".
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d);
            return d;
        }

        internal static string NewTemp()
        {
            // The "N" format gives 32 hex digits with no dashes, so each call creates a new, empty
            // folder.
            string d = Path.Combine(Path.GetTempPath(), "websetup-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        static string NothingListening()
        {
            // Port 0 makes the OS choose a free port, and stopping the listener frees it again.
            // The returned URL then points at a closed port, which the program reports as a
            // network failure.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return "http://127.0.0.1:" + port + "/office/api/manifest.json";
        }

        // Starts the built program as a user starts it here: under Mono, with its own temp folder,
        // and with the Windows 10 stand-in loaded unless the run is about unsupported Windows
        static int Run(string tmp, bool windows10, string updateUrl, params string[] args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FendeVoWebSetup.exe") + "\" " + string.Join(" ", args))
                { UseShellExecute = false };
            // Mono takes its temp path from TMPDIR, so DalleLia.log and the FendeVo-Setup-*
            // folders are created inside tmp.
            psi.EnvironmentVariables["TMPDIR"] = tmp;
            psi.EnvironmentVariables["TALDAVIK_UPDATE_URL"] = updateUrl;
            // Any inherited LD_PRELOAD is removed first, so only the win10_uname.so library
            // decides which Windows the program sees. With windows10 false, the program takes the
            // unsupported-Windows branch.
            psi.EnvironmentVariables.Remove("LD_PRELOAD");
            if (windows10) psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Repo, "stubs", "win10_uname.so");
            using (Process p = Process.Start(psi))
            {
                // A two-minute limit makes a hung program fail the test instead of blocking the
                // whole run.
                Assert.True(p.WaitForExit(120000), "the program did not end");
                return p.ExitCode;
            }
        }

        static string Log(string tmp) { return File.ReadAllText(Path.Combine(tmp, "DalleLia.log")); }

        /// <summary>
        /// Matches, by name prefix, the work folders the program leaves under its temp folder.
        /// </summary>
        static string[] WorkFolders(string tmp) { return Directory.GetDirectories(tmp, "FendeVo-Setup-*"); }

        [Fact]
        public void SilentSetupEndsAtTheSignatureAndSweepsOldWorkFolders()
        {
            string tmp = NewTemp();
            // Two work folders stand in the temp folder before the run. Only "old" is dated back,
            // by 25 hours below.
            string old = Directory.CreateDirectory(Path.Combine(tmp, "FendeVo-Setup-old")).FullName;
            string recent = Directory.CreateDirectory(Path.Combine(tmp, "FendeVo-Setup-recent")).FullName;
            // Mono reads a folder's creation time from its modification time
            Directory.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddHours(-25));
            using (UpdateServer server = new UpdateServer(Release, "2.1.0"))
                Assert.Equal(5, Run(tmp, true, server.ManifestUrl, "--SILENT"));
            Assert.Contains("silent install failed (Signature): invalid Taldavik signature", Log(tmp));
            // Only "recent" is left: the sweep removed "old", and the run's own work folder is
            // gone after the failure.
            Assert.Equal(new[] { recent }, WorkFolders(tmp));
        }

        [Fact]
        public void SilentSetupGivesFiveForAWrongHashAndFourWithoutAServer()
        {
            string tmp = NewTemp();
            // Sixty-four 'a' characters form a well-formed SHA-256 hex string that does not match
            // the Release bytes, so the download fails the hash check with exit 5.
            using (UpdateServer server = new UpdateServer(Release, "2.1.0", "sha256=" + new string('a', 64)))
                Assert.Equal(5, Run(tmp, true, server.ManifestUrl, "/S"));
            Assert.Contains("SHA-256 mismatch", Log(tmp));
            Assert.Equal(4, Run(tmp, true, NothingListening(), "/S"));
            Assert.Contains("silent install failed (Network)", Log(tmp));
            // Neither failed run leaves a work folder behind.
            Assert.Empty(WorkFolders(tmp));
        }

        [Fact]
        public void UnsupportedWindowsExitsThree()
        {
            string tmp = NewTemp();
            Assert.Equal(3, Run(tmp, false, NothingListening(), "--silent"));
            Assert.Contains("unsupported Windows", Log(tmp));
        }

        [Fact]
        public void RelativeDirExitsSixBeforeAnyDownload()
        {
            string tmp = NewTemp();
            using (UpdateServer server = new UpdateServer(Release, "2.1.0"))
                Assert.Equal(6, Run(tmp, true, server.ManifestUrl, "--silent", "--dir=Apps/FendeVo"));
            Assert.Contains("invalid --dir \"Apps/FendeVo\"", Log(tmp));
            Assert.DoesNotContain("silent install", Log(tmp));
            Assert.Empty(WorkFolders(tmp));
        }

        [Fact]
        public void SetupArgumentsCarryLanguageSilentAndQuotedFolder()
        {
            Program.Lang = "vi";
            // The silent flag comes before --dir. A folder that ends in a backslash gets it
            // doubled ("C:\" becomes "C:\\" inside the quotes), so the closing quote is not
            // escaped under Windows command-line parsing. A null folder drops --dir entirely
            // (third case).
            Assert.Equal("--setup --web-setup --lang=vi --silent --dir \"C:\\\\\"", Program.SetupArguments(true, "C:\\"));
            Program.Lang = "en";
            Assert.Equal("--setup --web-setup --lang=en --dir \"D:\\Apps\\FendeVo\"", Program.SetupArguments(false, "D:\\Apps\\FendeVo"));
            Assert.Equal("--setup --web-setup --lang=en", Program.SetupArguments(false, null));
        }

        [Fact]
        public void NormalizeDirectoryRejectsWhatIsNotAFullPath()
        {
            // Each input must give null: an empty string, only spaces and quotes, a relative path,
            // the \\?\ and \\.\ device prefixes, and a variable that does not expand.
            foreach (string d in new[] { "", " \"\" ", "Apps\\FendeVo", "\\\\?\\C:\\Apps", "\\\\.\\C:\\Apps", "%NO_SUCH_VARIABLE_HERE%\\FendeVo" })
                Assert.Null(Program.NormalizeDirectory(d));
        }

        [Fact]
        public void FetchLatestRefusesReleasesThatBreakTheManifestRules()
        {
            // Each tuple holds the release bytes, the version, the manifest overrides and the
            // expected message text. "2.1" has only two parts, "2.0.0" is below the 2.0.1 floor,
            // and an empty file gives an invalid size.
            var cases = new[]
            {
                Tuple.Create(Release, "2.1", new string[0], "invalid version number"),
                Tuple.Create(Release, "2.0.0", new string[0], "older than 2.0.1"),
                Tuple.Create(Release, "2.1.0", new[] { "url=http://example.org/FendeVo-Setup.exe" }, "not HTTPS"),
                Tuple.Create(Release, "2.1.0", new[] { "signature=" }, "not signed"),
                Tuple.Create(new byte[0], "2.1.0", new string[0], "invalid size"),
            };
            foreach (var c in cases)
                using (UpdateServer server = new UpdateServer(c.Item1, c.Item2, c.Item3))
                {
                    Environment.SetEnvironmentVariable("TALDAVIK_UPDATE_URL", server.ManifestUrl);
                    SetupFailure ex = Assert.Throws<SetupFailure>(() => Engine.FetchLatest(CancellationToken.None));
                    // Every one of these manifest violations is reported as FailureKind.Signature,
                    // the same kind the silent run maps to exit 5.
                    Assert.Equal(FailureKind.Signature, ex.Kind);
                    Assert.Contains(c.Item4, ex.Message);
                }
        }

        [Fact]
        public void UpdateUrlOverrideTakesOnlyHttpsOrLoopbackHttp()
        {
            foreach (string url in new[] { "https://updates.example/manifest.json", "http://127.0.0.1:8080/manifest.json" })
            {
                Environment.SetEnvironmentVariable("TALDAVIK_UPDATE_URL", url);
                Assert.Equal(url, Engine.EffectiveManifestUrl);
            }
            foreach (string url in new[] { "file:///tmp/manifest.json", "ftp://127.0.0.1/x", "http://updates.example/manifest.json", "" })
            {
                Environment.SetEnvironmentVariable("TALDAVIK_UPDATE_URL", url);
                Assert.Equal(Engine.ManifestUrl, Engine.EffectiveManifestUrl);
            }
        }

        [Fact]
        public void DownloadStopsABodyLongerThanAnnounced()
        {
            // size=2990 announces 10 bytes fewer than the 3000 that are served, so Download must
            // stop once the body passes the announced size. Afterwards dir holds no file at all,
            // not even a partial one.
            using (UpdateServer server = new UpdateServer(Release, "2.1.0", "size=2990"))
            {
                Environment.SetEnvironmentVariable("TALDAVIK_UPDATE_URL", server.ManifestUrl);
                ReleaseInfo rel = Engine.FetchLatest(CancellationToken.None);
                string dir = NewTemp();
                SetupFailure ex = Assert.Throws<SetupFailure>(() => Engine.Download(rel, dir, null, CancellationToken.None));
                Assert.Equal(FailureKind.Signature, ex.Kind);
                Assert.Equal("file larger than announced", ex.Message);
                Assert.Empty(Directory.GetFiles(dir));
            }
        }

        [Fact]
        public void DerToP1363KeepsOnlyAWellFormedPair()
        {
            // r is 32 bytes of 0x81; its top bit is set, so DER encodes it as 33 bytes with a
            // leading zero. s is 31 bytes. The sequence length is 2+33+2+31 = 68. The expected
            // 64-byte output is r, then s left-padded to 32 bytes with one zero byte.
            byte[] r = Enumerable.Repeat((byte)0x81, 32).ToArray(), s = Enumerable.Repeat((byte)0x22, 31).ToArray();
            byte[] der = new byte[] { 0x30, 2 + 33 + 2 + 31, 0x02, 33, 0 }.Concat(r).Concat(new byte[] { 0x02, 31 }).Concat(s).ToArray();
            Assert.Equal(r.Concat(new byte[] { 0 }).Concat(s), Engine.DerToP1363(der));
            // The long form 0x81 68 encodes the same length and must give the same result. A
            // two-byte 0x82 length is refused below.
            byte[] longForm = new byte[] { 0x30, 0x81, der[1] }.Concat(der.Skip(2)).ToArray();
            Assert.Equal(Engine.DerToP1363(der), Engine.DerToP1363(longForm));
            Assert.Null(Engine.DerToP1363(der.Concat(new byte[] { 0 }).ToArray()));                    // trailing byte
            Assert.Null(Engine.DerToP1363(new byte[] { 0x31 }.Concat(der.Skip(1)).ToArray()));         // not a sequence
            Assert.Null(Engine.DerToP1363(new byte[] { 0x30, 0x82, 0, 68 }.Concat(der.Skip(2)).ToArray())); // 0x82 length
            byte[] wide = (byte[])der.Clone();
            wide[4] = 1;                                                                              // 33 bytes without a leading zero
            Assert.Null(Engine.DerToP1363(wide));
            byte[] wrongTag = (byte[])der.Clone();
            // 0x04 is the OCTET STRING tag, placed where the INTEGER tag 0x02 of r must be.
            wrongTag[2] = 0x04;
            Assert.Null(Engine.DerToP1363(wrongTag));
        }

        [Fact]
        public void OpenUrlWritesToTheLogWhenAsked()
        {
            string log = Path.Combine(NewTemp(), "opened.txt");
            // With this variable set, OpenUrl writes the URL and a newline to the file. The
            // variable is cleared right after so it does not carry into later tests.
            Environment.SetEnvironmentVariable("TALDAVIK_WEBSETUP_OPENURL_LOG", log);
            Engine.OpenUrl(Engine.PageUrl);
            Environment.SetEnvironmentVariable("TALDAVIK_WEBSETUP_OPENURL_LOG", null);
            Assert.Equal(Engine.PageUrl + Environment.NewLine, File.ReadAllText(log));
        }

        // Runs the window as Main does, closes it once it shows Retry (or, while it works, once
        // closeWhen says so), and returns its ExitCode, status and link
        static Tuple<int, string, string> RunWindow(string updateUrl, Func<bool> closeWhen = null)
        {
            Environment.SetEnvironmentVariable("TALDAVIK_UPDATE_URL", updateUrl);
            Program.Lang = "en";
            int code = -1;
            string status = null, link = null;
            // Windows Forms needs an STA thread with its own message loop. Join returns only after
            // Application.Run ends, which happens when the tick handler closes the form.
            Thread ui = new Thread(() =>
            {
                using (SetupWindow f = new SetupWindow(() => Program.SetupArguments(false, null)))
                {
                    // After 60 seconds the tick closes the window whatever it shows, so a stuck
                    // window cannot hang the test.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(60);
                    System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
                    timer.Tick += (s, e) =>
                    {
                        // The tick returns early unless closeWhen says yes, the form's single
                        // Button reads "Retry", or the deadline has passed. The status is the
                        // first Label that is not a LinkLabel.
                        if (!(closeWhen != null && closeWhen()) && f.Controls.OfType<Button>().Single().Text != "Retry" && DateTime.UtcNow < deadline) return;
                        timer.Stop();
                        status = f.Controls.OfType<Label>().First(c => !(c is LinkLabel)).Text;
                        link = f.Controls.OfType<LinkLabel>().Single().Text;
                        f.Close();
                    };
                    timer.Start();
                    Application.Run(f);
                    // ExitCode is read after Application.Run returns, so it holds the value set
                    // when the window closed.
                    code = f.ExitCode;
                }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            return Tuple.Create(code, status, link);
        }

        [Fact]
        public void WindowShowsFailuresWithTheSilentExitCodes()
        {
            // The window reports failures with the same exit codes as silent runs, and its link
            // shows Engine.PageUrl.
            var network = RunWindow(NothingListening());
            Assert.Equal(4, network.Item1);
            Assert.StartsWith("The update server cannot be reached.", network.Item2);
            Assert.Contains(Engine.PageUrl, network.Item3);

            // The window runs in-process and uses the real temp path. Comparing this snapshot
            // afterwards shows that the signature failure added no work folder.
            string[] before = WorkFolders(Path.GetTempPath());
            using (UpdateServer server = new UpdateServer(Release, "2.1.0"))
            {
                var signature = RunWindow(server.ManifestUrl);
                Assert.Equal(5, signature.Item1);
                // The status is a fixed sentence, a newline, and then the failure message.
                Assert.Equal("The download failed verification and was deleted.\ninvalid Taldavik signature", signature.Item2);
            }
            Assert.Equal(before, WorkFolders(Path.GetTempPath()));

            // A server that takes the request and never answers: closing the window cancels the fetch
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            // closeWhen is always true, so the first tick closes the window while the fetch still
            // waits for an answer. The result is exit 2, with the status still showing the
            // checking text.
            var cancelled = RunWindow("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/manifest.json", () => true);
            silent.Stop();
            Assert.Equal(2, cancelled.Item1);
            Assert.Equal("Checking for the latest version...", cancelled.Item2);

            // A server that sends the headers and then stalls the body: closing the window cancels
            // the read at once, not after the 60-second read timeout
            TcpListener stalling = new TcpListener(IPAddress.Loopback, 0);
            stalling.Start();
            ManualResetEvent headersSent = new ManualResetEvent(false);
            // Accepts one client, sends headers that promise 100 bytes, waits 500 ms and then
            // signals. It then reads until the client disconnects, and swallows the IOException
            // from a reset connection.
            new Thread(() =>
            {
                using (TcpClient c = stalling.AcceptTcpClient())
                {
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 100\r\n\r\n");
                    c.GetStream().Write(head, 0, head.Length);
                    Thread.Sleep(500);
                    headersSent.Set();
                    try { while (c.GetStream().Read(head, 0, head.Length) > 0) { } } catch (IOException) { }
                }
            }) { IsBackground = true }.Start();
            Stopwatch watch = Stopwatch.StartNew();
            // The window closes as soon as the headers have been sent. The 20-second bound is far
            // below the 60-second read timeout, so it shows that the close cancelled the read.
            var stalled = RunWindow("http://127.0.0.1:" + ((IPEndPoint)stalling.LocalEndpoint).Port + "/manifest.json", () => headersSent.WaitOne(0));
            stalling.Stop();
            Assert.Equal(2, stalled.Item1);
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "the cancel took " + watch.Elapsed);
        }
    }
}
