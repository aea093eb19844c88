/*
 * Brings a local folder in line with one application's file list on an HTTP update server, then
 * can start a program from it. Check fetches the listing, compares each file's MD5 with the local
 * copy and downloads the missing or differing files, skipping those given to AddNotToDownload,
 * which must be called before Check. Progress goes out through OnUpdate, OnDownload and OnFinish
 * in that order.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace Dalmemex.Tools
{
    public class UpdateClient
    {
        public delegate void EventDownload(int Max, int Pos);

        public delegate void EventFinish();

        public delegate void EventUpdate(string Message);

        public event EventDownload OnDownload;
        public event EventFinish OnFinish;
        public event EventUpdate OnUpdate;

        private readonly string _strUrl;
        /// <summary>
        /// Holds lower-cased names, so exclusions match whatever the case of the listing.
        /// </summary>
        private readonly List<string> _lstNotToDownload = new List<string>();

        /// <summary>
        /// Updates from the internet update server named in the setting UpdateUrl.
        /// </summary>
        public UpdateClient() : this(ConfigurationManager.AppSettings["UpdateUrl"])
        {
        }

        public UpdateClient(string strUrl)
        {
            // Trailing slashes are removed so the "/" added in Check never doubles; a null URL
            // throws here.
            _strUrl = strUrl.TrimEnd('/');
        }

        public void AddNotToDownload(string strFile)
        {
            _lstNotToDownload.Add(strFile.ToLower());
        }

        /// <summary>
        /// Brings strPath up to date with the server's files of AppId and, when blnStart, starts
        /// strStartFile (empty: the first .exe listed). Throws when the server can't be reached.
        /// </summary>
        public void Check(int AppId, string strStartFile, string strPath, bool blnStart, string[] Params)
        {
            // AppId is padded to four digits, so 7 gives ".../0007/".
            string strAppUrl = _strUrl + "/" + AppId.ToString("0000") + "/";
            Update("get files");
            using (WebClient webClient = new WebClient())
            {
                string[] strLines = webClient.DownloadString(strAppUrl).Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
                Directory.CreateDirectory(strPath);
                List<string> lstDownload = new List<string>();
                foreach (string strLine in strLines)
                {
                    string[] strEntry = strLine.Trim().Split(new char[] { ' ' }, 2);
                    string strFile = strEntry[1];
                    // With an empty strStartFile, the first listed .exe becomes the program to
                    // start; strStartFile must not be null.
                    if ((strStartFile.Length == 0) && strFile.ToLower().EndsWith(".exe"))
                    {
                        strStartFile = strFile;
                    }
                    string strLocal = Path.Combine(strPath, strFile);
                    // A file is fetched when it is not excluded and is either absent or hashes
                    // differently; the server's hash is lower-cased to match GetMd5's output.
                    if (!_lstNotToDownload.Contains(strFile.ToLower()) &&
                        (!File.Exists(strLocal) || (GetMd5(strLocal) != strEntry[0].ToLower())))
                    {
                        lstDownload.Add(strFile);
                    }
                }
                for (int i = 0; i < lstDownload.Count; i++)
                {
                    Update(lstDownload[i]);
                    // The name is URL-escaped for the request but used unchanged for the local
                    // path.
                    webClient.DownloadFile(strAppUrl + Uri.EscapeDataString(lstDownload[i]), Path.Combine(strPath, lstDownload[i]));
                    if (OnDownload != null)
                    {
                        // Reports the total and a 1-based position, so the only download of one
                        // reports 1 of 1.
                        OnDownload(lstDownload.Count, i + 1);
                    }
                }
            }
            if (blnStart && (strStartFile.Length > 0))
            {
                // Null Params gives an empty argument string; arguments are joined with spaces and
                // are not quoted.
                ProcessStartInfo startInfo = new ProcessStartInfo(Path.Combine(strPath, strStartFile), string.Join(" ", Params ?? new string[0]));
                startInfo.WorkingDirectory = strPath;
                Process.Start(startInfo);
            }
            if (OnFinish != null)
            {
                OnFinish();
            }
        }

        private void Update(string strMessage)
        {
            if (OnUpdate != null)
            {
                OnUpdate(strMessage);
            }
        }

        private static string GetMd5(string strFile)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(strFile))
            {
                // Produces lower-case hex with no dashes, the form Check compares against the
                // listing.
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }
    }
}
