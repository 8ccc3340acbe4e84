using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoRix.Tools.Tests {
    public class UpdateTests : IDisposable {
        private const int BypassCode = 606224633;
        private const int ThreeDays = 259200;
        private static readonly BlockingCollection<Action> WindowWork = StartWindowThread();
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update.json");
        private readonly string workDir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private int closeRequests;

        public UpdateTests() {
            Directory.CreateDirectory(workDir);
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
                Assert.Equal(due + ThreeDays, manager.UpdReleaseNeeded(DateTime.Now, due));
                DateTime now = DateTime.Now;
                Assert.Equal(ToUnixTime(now) + ThreeDays, manager.UpdReleaseNeeded(now, tooFarAhead));
            });
            Assert.Equal(2, boxes.Count);
        }

        [Fact]
        public void AcceptedUpdateIsDownloadedUnpackedAndStartedAndTheCallerAskedToClose() {
            string mark = Path.Combine(workDir, "launcher-ran");
            string zipPath = Path.Combine(workDir, "downloaded.zip");
            string url;
            List<string> boxes;
            using (HttpListener server = Serve(ZipWithLauncher(mark), out url)) {
                WriteSettings(url, zipPath);
                boxes = RunAnswering("Yes", () => {
                    UpdReleaseManager manager = new UpdReleaseManager(typeof(UpdateTests).Assembly);
                    manager.UpdReleaseNeeded(DateTime.Now, 0);
                    Application.Run(manager.GetUpdForm);
                });
            }

            Assert.Single(boxes);
            Assert.Equal(1, closeRequests);
            Assert.True(File.Exists(zipPath));
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "launcher.exe")));
            for (int i = 0; i < 300 && !File.Exists(mark); i++) {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(mark), "launcher.exe did not run");
        }

        [Fact]
        public void DownloadErrorShowsFailedAndClosesTheWindow() {
            WriteSettings("http://127.0.0.1:" + FreePort() + "/update.zip", Path.Combine(workDir, "update.zip"));
            UpdateForm form = null;
            List<string> boxes = RunAnswering("OK", () => {
                form = new UpdReleaseManager(typeof(UpdateTests).Assembly).GetUpdForm;
                Application.Run(form);
            });
            Assert.Equal(new[] { form.GetRM.GetString("FAILED") }, boxes);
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
                        foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && !(f is UpdateForm)).ToList()) {
                            captions.Add(box.Text);
                            box.Controls.OfType<Button>().First(b => b.Text == answer || b.Text == "OK").PerformClick();
                        }
                    };
                    timer.Start();
                    try {
                        work();
                    } catch (Exception e) {
                        failure = e;
                    }
                }
                done.Set();
            });
            Assert.True(done.Wait(TimeSpan.FromMinutes(1)), "the window did not close");
            if (failure != null) {
                ExceptionDispatchInfo.Capture(failure).Throw();
            }
            return captions;
        }

        private static BlockingCollection<Action> StartWindowThread() {
            BlockingCollection<Action> work = new BlockingCollection<Action>();
            Thread windowThread = new Thread(() => {
                foreach (Action action in work.GetConsumingEnumerable()) {
                    action();
                }
            });
            windowThread.IsBackground = true;
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
            return work;
        }

        private byte[] ZipWithLauncher(string mark) {
            string launcher = Path.Combine(workDir, "launcher.exe");
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = launcher },
                "class Launcher { static void Main() { System.IO.File.WriteAllText(@\"" + mark + "\", \"ran\"); } }");
            Assert.Empty(built.Errors);
            using (ZipFile zip = new ZipFile())
            using (MemoryStream stream = new MemoryStream()) {
                zip.AddFile(launcher, "");
                zip.Save(stream);
                return stream.ToArray();
            }
        }

        private static HttpListener Serve(byte[] body, out string url) {
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            url = prefix + "update.zip";
            HttpListener server = new HttpListener();
            server.Prefixes.Add(prefix);
            server.Start();
            server.BeginGetContext(request => {
                HttpListenerResponse response = server.EndGetContext(request).Response;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }, null);
            return server;
        }

        private static int FreePort() {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static void WriteSettings(string url, string zipPath) {
            File.WriteAllText(SettingsPath, new JObject { ["updateURL"] = url, ["zipPath"] = zipPath }.ToString());
        }

        private static int ToUnixTime(DateTime time) {
            return (int)Math.Floor((time - new DateTime(1970, 1, 1)).TotalSeconds);
        }
    }
}
