/*
 * Launches a client application behind an update check. Main turns the command line into an
 * application id, an executable name and pass-through parameters, then runs a borderless splash
 * form that starts fully transparent. On load the form looks for an update server by UDP broadcast
 * (id 9000 skips this) and arms a 50 ms timer. The one timer tick picks a server address, possibly
 * from saved registry values, and hands the id, target folder and parameters to
 * UpdateClient.Check. UpdateClient callbacks, marshalled to the UI thread, drive the progress bar,
 * the status text and the closing of the form; if that path throws, the form sets a registry flag
 * and starts the executable itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Dalmemex.Tools;
using Dalmemex.Tools.Net;

namespace PWStart
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Update server host; when empty, UpdateClient is built with its parameterless constructor
        /// instead of a URL.
        /// </summary>
        string _strServer = string.Empty;
        /// <summary>
        /// Set from the first argument and also names the target subfolder as four digits, e.g. 12
        /// gives "0012". It stays 1000 if the first argument is not a number.
        /// </summary>
        private static int AppId = 1000;
        private static string _StartApp;
        /// <summary>
        /// Start time for the delayed showing of the splash; once the form is shown it is pushed a
        /// day ahead so it is shown only once.
        /// </summary>
        private DateTime _dtStart;
        /// <summary>
        /// Arguments from the third one onward, passed to UpdateClient.Check; null when there are
        /// fewer than three arguments.
        /// </summary>
        private static string[] _ParamList;
        private PictureBox picLogo;
        private System.Windows.Forms.Timer timStart;
        private ProgressBar pgbar;

        /// <summary>
        /// These delegates let the UpdateClient handlers re-invoke themselves on the UI thread.
        /// </summary>
        private delegate void UpdateOnDownload(int Max, int Pos);

        private delegate void UpdateOnFinish();

        private delegate void UpdateOnUpdate(string strMessage);


        public frmMain()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes timStart, which the designer created inside that
            // container.
            if (disposing)
            {
                if (components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }


        [STAThread]
        private static void Main(string[] strParam)
        {
            Dalmemex.Debug.SetUp(null, true);
            Dalmemex.Debug.AddText("Starte PWStart " + string.Join(" ", strParam));
            try
            {
                // A non-numeric first argument is swallowed and leaves AppId at 1000. No arguments
                // at all force 0, which shows the shortcut hint instead of the form.
                if (strParam.Length > 0)
                {
                    try
                    {
                        AppId = Convert.ToInt32(strParam[0]);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    AppId = 0;
                }
                Dalmemex.Debug.AddText("Start APPID: " + AppId);
                if (_StartApp == null)
                {
                    _StartApp = string.Empty;
                }
                if (strParam.Length > 1)
                {
                    _StartApp = strParam[1];
                }
                Dalmemex.Debug.AddText("Start AppName: " + _StartApp);
                if (strParam.Length > 2)
                {
                    _ParamList = new string[strParam.Length - 2];
                    for (int i = 0; i < _ParamList.Length; i++)
                    {
                        _ParamList[i] = strParam[i + 2];
                    }
                    // If the last pass-through argument is "wait" (case and surrounding spaces
                    // ignored), startup pauses five seconds before the form runs. The word itself
                    // stays in _ParamList.
                    if (
                        (_ParamList.Length > 0) &&
                        (_ParamList[_ParamList.Length - 1].ToLower().Trim() == "wait"))
                    {
                        Dalmemex.Debug.AddText("Parameter Text Wait: Es wird 5 Sekunden gewartet...");
                        Thread.Sleep(5000);
                    }
                }
                // Negative ids also end in the message box branch.
                if (AppId > 0)
                {
                    Application.Run(new frmMain());
                }
                else
                {
                    MessageBox.Show(
                        "Bitte Starten Sie das Programm über die Verknüpfung",
                        "Anmerkung",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception exception)
            {
                Dalmemex.Debug.ShowErrorDialog(exception);
            }
        }

    
        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // Id 9000 skips the logo and the server search and shows the form at once; other
                // ids keep opacity 0, so the splash stays invisible for now.
                if (AppId == 9000)
                {
                    Dalmemex.Debug.AddText("Starten SMS Admin Client...");
                    ShowText("SMS Admin wird vorbereitet...");
                    _strServer = string.Empty;
                    this.Text = "SMSCreator Admin";
                    base.Opacity = 1.0;
                }
                else
                {
                    Dalmemex.Debug.AddText("Starten Dikas Client...");
                    picLogo.Image = Agenda.Images.GetImage("proworkx.png", picLogo.Height, picLogo.Width);
                    string[] strTmp = UdpBroadcast.FindServer(64123);
                    _strServer = string.Empty;
                    for (int i = 0; i < strTmp.Length; i++)
                    {
                        if (strTmp[i].ToLower().IndexOf("blagenda updatesrv") > -1)
                        {
                            strTmp = strTmp[i].Split(':');
                            _strServer = strTmp[0];
                            break;
                        }
                    }
                    ShowText("Suche Dikas server...");
                }
                // The actual work runs in the timer tick after loading ends; the catch also starts
                // the timer, so the update check or the fallback launch still happens.
                _dtStart = DateTime.Now;
                timStart.Enabled = true;
                timStart.Start();
                Application.DoEvents();
            }
            catch (Exception exception)
            {
                Dalmemex.Debug.LogException("frmMain_Load", exception);
                timStart.Start();
            }
        }

        private void frmMain_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void ShowText(string strText)
        {
            labInfo.Text = strText;
            Dalmemex.Debug.AddText("ShowText: " + strText);
            labInfo.Refresh();
        }

        private void timStart_Tick(object sender, EventArgs e)
        {
            // Stopped first, so the check runs only once despite the 50 ms interval.
            timStart.Stop();
            string strPath = Path.GetDirectoryName(Application.ExecutablePath);

            strPath = strPath + @"\" + AppId.ToString("0000");
            try
            {
                bool blnForcePath = false;
                // The registry is consulted only when the broadcast found nothing and the id is
                // below 9000. If CompRemoteUpdate reads true, the saved server is not tried and
                // the update runs without a server address.
                if ( (_strServer.Length == 0) && (AppId < 9000))
                {
                    if ( ! Convert.ToBoolean(GetRegParam("CompRemoteUpdate", false.ToString())))
                    {
                        _strServer = GetRegParam("CompSaveServer", string.Empty);
                        Dalmemex.Debug.AddText("Verwende CompRemoteUpdate:" + _strServer);
                        if (_strServer.Length > 0)
                        {
                            // True means a TCP connection to the saved address on port 45667
                            // succeeded; the address is then kept, and blnForcePath suppresses the
                            // "server found" text. Otherwise the address is cleared.
                            if (CheckSaveUpdateServer(_strServer))
                            {
                                Dalmemex.Debug.AddText("Server wurde nicht gefunden...:" + _strServer);
                                ShowText("Kein Server gefunden. Verwende letzte Adresse");
                                blnForcePath = true;
                            }
                            else
                            {
                                Dalmemex.Debug.AddText("KEIN Server gefunden verwende Internet Update");
                                _strServer = string.Empty;
                                ShowText("Kein lokaler Update Server antwortet. Internet Update");
                            }
                        }
                        // On this path the form becomes visible whether or not a saved address
                        // existed.
                        base.Opacity = 1.0;
                        Refresh();
                    }
                }
                UpdateClient upc;
                if (_strServer.Length > 0)
                {
                    if (!blnForcePath)
                    {
                        ShowText("Server gefunden. Starten Client Update");
                    }
                    // The update URL uses plain HTTP on port 45667, the same port
                    // CheckSaveUpdateServer probes.
                    string url = "http://" + _strServer + ":45667";
                    Dalmemex.Debug.AddText("Starten Update mit URL " + url);
                    upc = new UpdateClient(url);
                }
                else
                {
                    upc = new UpdateClient();
                }
                // Handlers are attached before Check so that progress, messages and the finish
                // event reach the form.
                upc.OnDownload += new UpdateClient.EventDownload(upc_OnDownload);
                upc.OnFinish += new UpdateClient.EventFinish(upc_OnFinish);
                upc.OnUpdate += new UpdateClient.EventUpdate(upc_OnUpdate);
                // Failures while adding these exclusions are ignored so that the check still runs.
                try
                {
                    upc.AddNotToDownload("error.log");
                    upc.AddNotToDownload("offdata.xml");
                }
                catch
                {
                }
                Dalmemex.Debug.AddText("Starte Überprüfung " + AppId + " in " + strPath);
                // Any exception from the server choice or from Check lands in the catch below.
                upc.Check(AppId, "", strPath, true, _ParamList);
            }
            catch (Exception exception)
            {
                Dalmemex.Debug.LogException("timStart_Tick", exception);
                // Setting this flag makes the next start skip the saved-server probe. Then, if an
                // executable name was given and exists in the id folder, it is started directly;
                // the form closes either way.
                SetRegParam("CompRemoteUpdate", true.ToString());
                base.Opacity = 1.0;
                Application.DoEvents();
                if ((_StartApp != null) && (_StartApp.Length > 0))
                {
                    strPath = strPath + @"\" + _StartApp;
                    if (File.Exists(strPath))
                    {
                        Dalmemex.Debug.AddText("Starte Programm " + strPath);
                        Process.Start(strPath);
                    }
                    else
                    {
                        Dalmemex.Debug.AddText("Programm nicht gefunden: " + strPath);
                    }
                }
                Close();
            }
        }

        private void upc_OnDownload(int Max, int Pos)
        {
            try
            {
                // UpdateClient may call this from another thread; the method then re-invokes
                // itself through Invoke, which waits for the UI thread. Exceptions from the bar,
                // such as a Pos outside its range, are swallowed.
                if (!InvokeRequired)
                {
                    if (!pgbar.Visible)
                    {
                        pgbar.Visible = true;
                    }
                    pgbar.Maximum = Max;
                    pgbar.Value = Pos;
                }
                else
                {
                    base.Invoke(new UpdateOnDownload(upc_OnDownload), new object[] { Max, Pos });
                }
            }
            catch
            {
            }
        }

        private void upc_OnFinish()
        {
            // Closing the only form ends Application.Run, so Main returns after this.
            if (!InvokeRequired)
            {
                Close();
            }
            else
            {
                base.Invoke(new UpdateOnFinish(upc_OnFinish));
            }
        }

        private void upc_OnUpdate(string Message)
        {
            if (InvokeRequired)
            {
                base.Invoke(new UpdateOnUpdate(upc_OnUpdate), new object[] { Message });
            }
            else
            {
                try
                {
                    // "check proxy" and messages starting with "check the destination" are not
                    // shown; "get files" is replaced by "prüfe...".
                    if (
                        !((Message.ToLower() == "check proxy") ||
                          Message.ToLower().StartsWith("check the destination")))
                    {
                        if (Message.ToLower() == "get files")
                        {
                            Message = "prüfe...";
                        }
                        ShowText(Message);
                        if (AppId < 9000)
                        {
                            // For ids below 9000, the splash becomes visible with the first shown
                            // message that arrives more than 2.5 s after loading. Moving _dtStart
                            // a day ahead keeps this test false from then on.
                            if (DateTime.Now.Subtract(_dtStart).TotalMilliseconds > 2500)
                            {
                                _dtStart = DateTime.Now.AddDays(1);
                                base.Opacity = 1.0;
                                Application.DoEvents();
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes under HKCU Software\Dalmemex\ProWorkx and creates the key if it is missing; every
        /// failure is ignored.
        /// </summary>
        private void SetRegParam(string strKey, string strValue)
        {
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\Dalmemex\\ProWorkx", true);
                if (regKey == null)
                {
                    regKey = Registry.CurrentUser.CreateSubKey("Software\\Dalmemex\\ProWorkx");
                }
                if (regKey != null)
                {
                    regKey.SetValue(strKey, strValue);
                    regKey.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns strDefault when the key is missing or reading throws. Values come back as
        /// strings, so callers convert them, e.g. "False" through Convert.ToBoolean.
        /// </summary>
        private string GetRegParam(string strKey, string strDefault)
        {
            string strRes = strDefault;
            try
            {
                RegistryKey regKey = Registry.CurrentUser.OpenSubKey("Software\\Dalmemex\\ProWorkx");
                if (regKey != null)
                {
                   strRes = regKey.GetValue(strKey, strDefault).ToString();
                   if (strRes == null)
                    {
                        strRes = strDefault;
                    }
                    regKey.Close();
                }
            }
            catch
            {
            }
            return strRes;
        }

        /// <summary>
        /// Only a connect test; no data is exchanged. Any connect failure gives false.
        /// </summary>
        private bool CheckSaveUpdateServer( string strServer)
        {
            TcpClient tcpClient = new TcpClient();
            try
            {
                tcpClient.Connect(strServer, 45667);
                tcpClient.Close();
                return true;
            }
            catch
            {
                tcpClient.Close();
            }
            return false;
        }

        private void pgbar_Click(object sender, EventArgs e)
        {
        }
    }
}
