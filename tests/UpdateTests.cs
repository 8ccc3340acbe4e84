/*
 * Drives UpdReleaseManager and UpdateForm end to end. The tests cover the reminder arithmetic, the
 * default texts, and the accept path that downloads a zip from a local server, unpacks it, starts
 * the program inside and raises OnMachCloseRequest. Every test body runs through RunAnswering on
 * one shared STA window thread, whose timer clicks through message boxes and records their
 * captions. Tests write update.json beside the test assembly to point at the local server and at a
 * zip path in a fresh temporary folder, and Dispose removes both. Parallel runs are disabled
 * because the tests share that file, the window thread and the static event.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoRix.Tools.Tests {
    public class UpdateTests : IDisposable {
        /// <summary>
        /// A stored reminder equal to this value comes back unchanged and shows no box.
        /// </summary>
        private const int BypassCode = 606224633;
        /// <summary>
        /// Three days in seconds (3 × 86400), the step added when a reminder is declined.
        /// </summary>
        private const int ThreeDays = 259200;
        /// <summary>
        /// Created once for the whole run; every RunAnswering call queues its work onto this single
        /// thread.
        /// </summary>
        private static readonly BlockingCollection<Action> WindowWork = StartWindowThread();
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.json");
        private readonly string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Counted per test, as xUnit builds a new instance for each test.
        /// </summary>
        private int closeRequests;

        public UpdateTests() {
            Directory.CreateDirectory(workDir);
            // The event is static, so Dispose must unhook this handler or later tests would count
            // into this instance.
            UpdateForm.OnMachCloseRequest += CountCloseRequest;
        }

        public void Dispose() {
            UpdateForm.OnMachCloseRequest -= CountCloseRequest;
            File.Delete(SettingsPath);
            Directory.Delete(workDir, true);
        }

        [Fact]
        public void CallerWithoutResourcesGetsTheLibrarysTextsAndLayout() {
            RunAnswering("OK", () => {
                UpdateForm form = new UpdReleaseManager(typeof(UpdateTests).Assembly).GetUpdForm;
                Assert.Equal("Notice", form.GetRM.GetString("NOTIFY"));
                Assert.Equal("Update", form.Text);
            });
        }

        [Fact]
        public void BypassAndNotYetDueRemindersComeBackWithoutAsking() {
            // An hour ahead is not yet due, so the value is returned as is.
            int notYetDue = ToUnixTime(DateTime.Now.AddHours(1));
            List<string> boxes = RunAnswering("No", () => {
                UpdReleaseManager manager = new UpdReleaseManager(typeof(UpdateTests).Assembly);
                Assert.Equal(BypassCode, manager.UpdReleaseNeeded(DateTime.Now, BypassCode));
                Assert.Equal(notYetDue, manager.UpdReleaseNeeded(DateTime.Now, notYetDue));
            });
            Assert.Empty(boxes);
        }

        [Fact]
        public void DeclinedReminderIsPostponedThreeDaysFromDue() {
            int due = ToUnixTime(DateTime.Now.AddHours(-1));
            // A stored reminder more than three days ahead is taken as due now.
            int tooFarAhead = ToUnixTime(DateTime.Now.AddDays(10));
            List<string> boxes = RunAnswering("No", () => {
                UpdReleaseManager manager = new UpdReleaseManager(typeof(UpdateTests).Assembly);
                // Due an hour ago: the next reminder is the old due time plus three days, not now
                // plus three days.
                Assert.Equal(due + ThreeDays, manager.UpdReleaseNeeded(DateTime.Now, due));
                DateTime now = DateTime.Now;
                // The too-far value is treated as now, so the result is now plus three days; now
                // is read once so both sides use the same second.
                Assert.Equal(ToUnixTime(now) + ThreeDays, manager.UpdReleaseNeeded(now, tooFarAhead));
            });
            // Each declined reminder shows exactly one box, answered No.
            Assert.Equal(2, boxes.Count);
        }

        [Fact]
        public void AcceptedUpdateIsDownloadedUnpackedAndStartedAndTheCallerAskedToClose() {
            string mark = Path.Combine(workDir, "launcher-ran");
            string zipPath = Path.Combine(workDir, "downloaded.zip");
            string url;
            X509Certificate2 certificate = MakeCertificate();
            TcpListener server = Serve(ZipWithLauncher(mark), certificate, out url);
            // Only the certificate made above is accepted, matched by hash; it is reset in finally
            // so other tests keep default validation.
            ServicePointManager.ServerCertificateValidationCallback = (s, c, chain, errors) => c.GetCertHashString() == certificate.GetCertHashString();
            List<string> boxes;
            try {
                WriteSettings(url, zipPath);
                boxes = RunAnswering("Yes", () => {
                    UpdReleaseManager manager = new UpdReleaseManager(typeof(UpdateTests).Assembly);
                    // 0 means no stored reminder, so the reminder is due and asks once; the test
                    // answers Yes.
                    manager.UpdReleaseNeeded(DateTime.Now, 0);
                    Application.Run(manager.GetUpdForm);
                });
            } finally {
                ServicePointManager.ServerCertificateValidationCallback = null;
                server.Stop();
            }

            Assert.Single(boxes);
            Assert.Equal(1, closeRequests);
            Assert.True(File.Exists(zipPath));
            // The archive's launcher.exe is unpacked into the system temp folder, not next to the
            // zip.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "launcher.exe")));
            // The launcher runs in its own process, so its mark file is polled for up to 30 s (300
            // × 100 ms).
            for (int i = 0; i < 300 && !File.Exists(mark); i++) {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(mark), "launcher.exe did not run");
        }

        [Fact]
        public void UpdateOverPlainHttpShowsFailedAndIsNotStarted() {
            string url;
            // A null certificate makes Serve answer over plain HTTP; the form then shows only
            // FAILED and never asks the caller to close.
            TcpListener server = Serve(ZipWithLauncher(Path.Combine(workDir, "launcher-ran")), null, out url);
            WriteSettings(url, Path.Combine(workDir, "downloaded.zip"));
            UpdateForm form = null;
            List<string> boxes = RunAnswering("OK", () => {
                form = new UpdReleaseManager(typeof(UpdateTests).Assembly).GetUpdForm;
                Application.Run(form);
            });
            server.Stop();
            Assert.Equal(new[] { form.GetRM.GetString("FAILED") }, boxes);
            Assert.Equal(0, closeRequests);
        }

        [Fact]
        public void DownloadErrorShowsFailedAndClosesTheWindow() {
            // FreePort's listener is already stopped, so the connection is refused and the
            // download fails.
            WriteSettings("https://127.0.0.1:" + FreePort() + "/update.zip", Path.Combine(workDir, "update.zip"));
            UpdateForm form = null;
            List<string> boxes = RunAnswering("OK", () => {
                form = new UpdReleaseManager(typeof(UpdateTests).Assembly).GetUpdForm;
                Application.Run(form);
            });
            Assert.Equal(new[] { form.GetRM.GetString("FAILED") }, boxes);
            // After the failure box the form has closed and been disposed, which is what lets
            // Application.Run return.
            Assert.True(form.IsDisposed);
            Assert.Equal(0, closeRequests);
        }

        private void CountCloseRequest(object o, EventArgs e) {
            closeRequests++;
        }

        /// <summary>
        /// Runs work on the one window thread that all tests share, as WinForms under Mono hands
        /// completions to the first thread that used it; each message box that opens meanwhile is
        /// answered with the button named answer (or OK). Returns the boxes' captions.
        /// </summary>
        private static List<string> RunAnswering(string answer, Action work) {
            List<string> captions = new List<string>();
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            WindowWork.Add(() => {
                using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 }) {
                    timer.Tick += (s, e) => {
                        // Any visible form other than UpdateForm counts as a message box; ToList
                        // copies first because clicking closes the box and changes OpenForms.
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is UpdateForm)).ToList()) {
                            captions.Add(box.Text);
                            // Clicks the button named answer, falling back to OK for boxes that
                            // offer only that.
                            box.Controls.OfType<Button>().First(b => b.Text == answer || b.Text == "OK").PerformClick();
                        }
                    };
                    timer.Start();
                    try {
                        // Application.Run and modal boxes both pump messages on this thread, so
                        // the timer still ticks while work is blocked.
                        work();
                    } catch (Exception e) {
                        // Caught here so the shared window thread survives for later tests; it is
                        // rethrown on the test thread below.
                        failure = e;
                    }
                }
                done.Set();
            });
            // The one-minute bound makes a window that never closes fail the test instead of
            // hanging it.
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "the window did not close");
            if (failure != null) {
                // Rethrowing through ExceptionDispatchInfo keeps the failure's original stack
                // trace.
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return captions;
        }

        private static BlockingCollection<Action> StartWindowThread() {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            // Actions run one at a time in queue order; as a background thread it does not keep
            // the process alive.
            Thread windowThread = new Thread(() => {
                foreach (Action action in work.GetConsumingEnumerable()) {
                    action();
                }
            });
            windowThread.IsBackground = true;
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
            return work;
        }

        private byte[] ZipWithLauncher(string mark) {
            string launcher = Path.Combine(workDir, "launcher.exe");
            // Builds a tiny executable whose only effect is writing mark, so the test can tell
            // that it ran.
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = launcher },
                "class Launcher { static void Main() { System.IO.File.WriteAllText(@\"" + mark + "\", \"ran\"); } }");
            Assert.Empty(built.Errors);
            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream()) {
                // An empty directory path puts launcher.exe at the root of the archive.
                zip.AddFile(launcher, "");
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Serves body once from 127.0.0.1, over HTTPS with certificate, or over plain HTTP when it is null
        /// </summary>
        private static TcpListener Serve(byte[] body, X509Certificate2 certificate, out string url) {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            // Port 0 lets the system pick a free port, which is read back here to build the URL.
            url = (certificate != null ? "https" : "http") + "://127.0.0.1:" + ((IPEndPoint)server.LocalEndpoint).Port + "/update.zip";
            // Only one connection is accepted, so each server answers a single request.
            server.BeginAcceptTcpClient(accepted => {
                using (TcpClient client = server.EndAcceptTcpClient(accepted)) {
                    Stream stream = client.GetStream();
                    if (certificate != null) {
                        SslStream tls = new SslStream(stream);
                        tls.AuthenticateAsServer(certificate);
                        stream = tls;
                    }
                    StreamReader request = new StreamReader(stream);
                    // Skips request lines up to the blank line that ends the headers; the request
                    // itself is not examined.
                    while (request.ReadLine() != "") {
                    }
                    // Content-Length tells the client where the zip ends, and the connection
                    // closes when the using block disposes the client.
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                    stream.Write(head, 0, head.Length);
                    stream.Write(body, 0, body.Length);
                }
            }, null);
            return server;
        }

        /// <summary>
        /// Makes a self-signed certificate for 127.0.0.1 with openssl, as a PKCS#12 file that Mono reads
        /// </summary>
        private X509Certificate2 MakeCertificate() {
            foreach (string arguments in new[] {
                "req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -days 1 -subj /CN=127.0.0.1",
                "pkcs12 -export -in cert.pem -inkey key.pem -out cert.pfx -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1" }) {
                // Runs in workDir so the key and certificate files are deleted with it; each step
                // must exit with 0.
                using (Process openssl = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = workDir, UseShellExecute = false })) {
                    openssl.WaitForExit();
                    Assert.Equal(0, openssl.ExitCode);
                }
            }
            // The empty password matches "-passout pass:" above.
            return new X509Certificate2(Path.Combine(workDir, "cert.pfx"), "");
        }

        private static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            // Stopped before returning, so nothing listens on the port afterwards and a connection
            // to it is expected to fail.
            probe.Stop();
            return port;
        }

        private static void WriteSettings(string url, string zipPath) {
            // Writes the download URL and the path where the zip is saved, replacing any earlier
            // file.
            File.WriteAllText(SettingsPath, new JObject { ["updateURL"] = url, ["zipPath"] = zipPath }.ToString());
        }

        private static int ToUnixTime(DateTime time) {
            // Whole seconds from 1970 to the given time, rounded down (90.9 s gives 90); no time
            // zone conversion is made.
            return (int)Math.Floor((time - new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
