/*
 * Tests the PWStart program end to end, and UdpBroadcast and UpdateClient directly, against the
 * UpdateServer.Server that StartServer launches once per fixture on a temp folder holding app
 * folders 1000 and 9000. Each test gets a fresh work folder and an emptied registry key.
 * StartPWStart copies PWStart.exe there with a generated config that points its broadcast and
 * update URL at chosen addresses, and runs it under mono. The tests then check PWStart.log, the
 * args.txt written by the compiled App.exe, and the downloaded files.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using Dalmemex.Tools;
using Dalmemex.Tools.Net;
using Microsoft.CSharp;
using Microsoft.Win32;
using NUnit.Framework;

namespace PWStart.Tests
{
    /// <summary>
    /// Runs PWStart.exe, copied into a folder of each test's own, against the update server stand-in.
    /// </summary>
    [TestFixture]
    public class PWStartTests
    {
        private const string Served = "http://127.0.0.1:45667";
        private const string NoServer = "http://127.0.0.1:45668";
        private const string NoBroadcastAnswer = "127.0.0.2";
        /// <summary>
        /// The test output folder; PWStart.exe is copied from here, and App.cs is expected one
        /// level above it.
        /// </summary>
        private static readonly string strBin = AppDomain.CurrentDomain.BaseDirectory;
        private string _strServed;
        private string _strWork;

        [TestFixtureSetUp]
        public void StartServer()
        {
            _strServed = NewFolder();
            // Folder 1000 gets App.exe plus data.txt and error.log, whose contents the tests
            // compare against; folder 9000 gets only App.exe.
            CompileApp(Path.Combine(_strServed, "1000"));
            File.WriteAllText(Path.Combine(_strServed, "1000/data.txt"), "data");
            File.WriteAllText(Path.Combine(_strServed, "1000/error.log"), "server log");
            CompileApp(Path.Combine(_strServed, "9000"));
            // Start binds fixed ports and returns with its listener threads running, so it must
            // run once per fixture rather than per test.
            UpdateServer.Server.Start(_strServed);
        }

        [SetUp]
        public void NewWorkFolder()
        {
            // Removes settings saved by earlier runs so each test starts with none; false means a
            // missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Dalmemex\ProWorkx", false);
            _strWork = NewFolder();
        }

        [TearDown]
        public void DeleteWorkFolder()
        {
            Directory.Delete(_strWork, true);
        }

        [Test]
        public void NoArgumentsShowsHint()
        {
            using (Process process = StartPWStart("127.0.0.1", NoServer))
            {
                try
                {
                    // The hint is detected by its message box title in the X window tree. PWStart
                    // is killed whatever the outcome, since nothing in the test closes the box.
                    Assert.IsTrue(WaitFor(() => RunXwininfo().Contains("\"Anmerkung\"")), "no message box");
                }
                finally
                {
                    process.Kill();
                }
            }
        }

        [Test]
        public void UpdatesFromFoundServerAndStartsProgram()
        {
            Directory.CreateDirectory(Path.Combine(_strWork, "1000"));
            // After the update, data.txt must hold the server's text while error.log keeps its
            // local text.
            File.WriteAllText(Path.Combine(_strWork, "1000/error.log"), "local log");
            string strLog = RunPWStart("127.0.0.1", NoServer, "1000", "App.exe", "a", "b");
            StringAssert.Contains("Starten Update mit URL http://127.0.0.1:45667", strLog);
            Assert.AreEqual("a b", ReadArgs("1000"));
            Assert.AreEqual("data", File.ReadAllText(Path.Combine(_strWork, "1000/data.txt")));
            Assert.AreEqual("local log", File.ReadAllText(Path.Combine(_strWork, "1000/error.log")));
        }

        [Test]
        public void NoBroadcastAnswerUsesSavedServerUnlessRemoteUpdate()
        {
            // The broadcast gets no reply and UpdateUrl points nowhere, so the program can only
            // start if the update came from the saved address.
            SetRegistry("CompSaveServer", "127.0.0.1");
            StringAssert.Contains("Verwende letzte Adresse", RunPWStart(NoBroadcastAnswer, NoServer, "1000", "App.exe", "a"));
            Assert.AreEqual("a", ReadArgs("1000"));

            // Once CompRemoteUpdate is set, the saved address must not be used, so UpdateUrl now
            // has to serve the files. The old log and args.txt are deleted so the asserts see only
            // this run.
            SetRegistry("CompRemoteUpdate", "True");
            File.Delete(Path.Combine(_strWork, "PWStart.log"));
            File.Delete(Path.Combine(_strWork, "1000/args.txt"));
            StringAssert.DoesNotContain("Verwende", RunPWStart(NoBroadcastAnswer, Served, "1000", "App.exe", "b"));
            Assert.AreEqual("b", ReadArgs("1000"));

            File.Delete(Path.Combine(_strWork, "1000/args.txt"));
            // A broadcast address of ::1 must still end with the program started with the given
            // arguments.
            RunPWStart("::1", Served, "1000", "App.exe", "c");
            Assert.AreEqual("c", ReadArgs("1000"));
        }

        [Test]
        public void NoServerStartsLocalCopy()
        {
            // The local copy exists before the run, so it can start without any server. The empty
            // args.txt shows it was started without the passed arguments, and the registry check
            // shows the run set CompRemoteUpdate.
            CompileApp(Path.Combine(_strWork, "1000"));
            StringAssert.Contains("Starte Programm", RunPWStart(NoBroadcastAnswer, NoServer, "1000", "App.exe", "a"));
            Assert.AreEqual("", ReadArgs("1000"));
            Assert.AreEqual("True", Registry.CurrentUser.OpenSubKey(@"Software\Dalmemex\ProWorkx").GetValue("CompRemoteUpdate"));
        }

        [Test]
        public void AdminClientUpdatesFromUpdateUrl()
        {
            // App 9000 must be updated from UpdateUrl without a broadcast search; the two log
            // strings tell the two paths apart.
            string strLog = RunPWStart(NoBroadcastAnswer, Served, "9000", "App.exe", "x");
            StringAssert.Contains("Starten SMS Admin Client", strLog);
            StringAssert.DoesNotContain("Suche Dikas server", strLog);
            Assert.AreEqual("x", ReadArgs("9000"));
        }

        [Test]
        public void WaitArgumentWaitsFiveSeconds()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The measured time includes process startup, so only a lower bound is checked.
            StringAssert.Contains("Parameter Text Wait", RunPWStart("127.0.0.1", NoServer, "1000", "App.exe", "wait"));
            Assert.GreaterOrEqual(watch.ElapsedMilliseconds, 5000);
        }

        [Test]
        public void ClickClosesSplash()
        {
            frmMain form = new frmMain();
            // OnClick is protected, so it is invoked through reflection to raise a click without
            // showing the form.
            typeof(System.Windows.Forms.Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
            Assert.IsTrue(form.IsDisposed);
        }

        [Test]
        public void FindServerFindsStandIn()
        {
            // The expected entry is the sender address joined to the server's reply text, as
            // FindServer builds it.
            CollectionAssert.Contains(UdpBroadcast.FindServer(64123), "127.0.0.1:BLAgenda UpdateSrv");
        }

        [Test]
        public void FindServerWithoutServerIsEmpty()
        {
            Stopwatch watch = Stopwatch.StartNew();
            // Nothing answers on port 64124, so FindServer runs to its one-second deadline; the
            // 1500 ms bound leaves slack and would catch a Receive that waited past it.
            Assert.IsEmpty(UdpBroadcast.FindServer(64124));
            Assert.Less(watch.ElapsedMilliseconds, 1500);
        }

        [Test]
        public void CheckDownloadsChangedFilesOnly()
        {
            // data.txt already matches the server copy and error.log is excluded, so App.exe is
            // the only download, giving exactly one "1/1" event between "get files" and "finish".
            File.WriteAllText(Path.Combine(_strWork, "data.txt"), "data");
            File.WriteAllText(Path.Combine(_strWork, "error.log"), "local log");
            List<string> lstEvents = new List<string>();
            UpdateClient updateClient = new UpdateClient(Served);
            updateClient.OnUpdate += delegate(string strMessage) { lstEvents.Add(strMessage); };
            updateClient.OnDownload += delegate(int intMax, int intPos) { lstEvents.Add(intPos + "/" + intMax); };
            updateClient.OnFinish += delegate { lstEvents.Add("finish"); };
            updateClient.AddNotToDownload("error.log");
            updateClient.Check(1000, "", _strWork, false, null);
            Assert.AreEqual(new[] { "get files", "App.exe", "1/1", "finish" }, lstEvents);
            Assert.AreEqual("local log", File.ReadAllText(Path.Combine(_strWork, "error.log")));
        }

        [Test]
        public void CheckThrowsWithoutServer()
        {
            // The listing request fails before any process start, so the WebException reaches the
            // caller.
            Assert.Throws<WebException>(() => new UpdateClient(NoServer).Check(1000, "", _strWork, true, null));
        }

        private static string NewFolder()
        {
            // A GUID in the name keeps folders from concurrent or earlier runs apart.
            string strFolder = Path.Combine(Path.GetTempPath(), "pwstart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(strFolder);
            return strFolder;
        }

        private static void CompileApp(string strFolder)
        {
            Directory.CreateDirectory(strFolder);
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateExecutable = true;
            parameters.OutputAssembly = Path.Combine(strFolder, "App.exe");
            // Any compiler error fails the calling setup or test.
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromFile(parameters, Path.Combine(strBin, "../App.cs"));
            Assert.IsEmpty(results.Errors);
        }

        private static void SetRegistry(string strKey, string strValue)
        {
            using (RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\Dalmemex\ProWorkx"))
            {
                regKey.SetValue(strKey, strValue);
            }
        }

        private Process StartPWStart(string strBroadcast, string strUpdateUrl, params string[] strArgs)
        {
            File.Copy(Path.Combine(strBin, "PWStart.exe"), Path.Combine(_strWork, "PWStart.exe"), true);
            // The config beside the copy supplies UpdateUrl and BroadcastAddress, the two
            // appSettings that UpdateClient and UdpBroadcast read.
            File.WriteAllText(Path.Combine(_strWork, "PWStart.exe.config"), string.Format(
                "<configuration><appSettings><add key=\"UpdateUrl\" value=\"{0}\" /><add key=\"BroadcastAddress\" value=\"{1}\" /></appSettings></configuration>",
                strUpdateUrl, strBroadcast));
            // Arguments are joined with spaces, so none may contain a space.
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "PWStart.exe " + string.Join(" ", strArgs));
            startInfo.UseShellExecute = false;
            startInfo.WorkingDirectory = _strWork;
            // MONO_IOMAP=all makes mono resolve file paths case-insensitively and accept
            // backslashes.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        private string RunPWStart(string strBroadcast, string strUpdateUrl, params string[] strArgs)
        {
            using (Process process = StartPWStart(strBroadcast, strUpdateUrl, strArgs))
            {
                // Waits up to 30 seconds; the log is read only after exit so that it is complete.
                Assert.IsTrue(process.WaitForExit(30000), "PWStart did not close");
            }
            return File.ReadAllText(Path.Combine(_strWork, "PWStart.log"));
        }

        private string ReadArgs(string strAppFolder)
        {
            string strArgsFile = Path.Combine(_strWork, strAppFolder + "/args.txt");
            // WaitFor covers App.exe starting after PWStart exits. The short sleep gives App time
            // to finish writing once the file appears.
            Assert.IsTrue(WaitFor(() => File.Exists(strArgsFile)), "program not started");
            Thread.Sleep(200);
            return File.ReadAllText(strArgsFile);
        }

        private static string RunXwininfo()
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("xwininfo", "-root -tree");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            using (Process process = Process.Start(startInfo))
            {
                return process.StandardOutput.ReadToEnd();
            }
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times, 100 ms apart, for about 10 seconds in all.
            for (int i = 0; i < 100; i++)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }
    }
}
