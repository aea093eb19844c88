// Stand-in for the update server, another program that PWStart talks to and that this machine
// lacks. It listens on 127.0.0.1 only: it answers every datagram on UDP port 64123 with
// "BLAgenda UpdateSrv", and serves on HTTP port 45667 the files of <folder>/<AppId>:
// GET /<AppId>/ lists them as "<md5 in hex> <file name>" lines, GET /<AppId>/<file name> gives one.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace UpdateServer
{
    public static class Server
    {
        public static void Main(string[] strArgs)
        {
            Start(strArgs[0]);
            Console.WriteLine("Update server stand-in on 127.0.0.1 serving " + Path.GetFullPath(strArgs[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts both listeners on background threads and returns.
        /// </summary>
        public static void Start(string strFolder)
        {
            UdpClient udpClient = new UdpClient(new IPEndPoint(IPAddress.Loopback, 64123));
            HttpListener httpListener = new HttpListener();
            httpListener.Prefixes.Add("http://127.0.0.1:45667/");
            httpListener.Start();
            Run(delegate
            {
                IPEndPoint ipSender = null;
                udpClient.Receive(ref ipSender);
                byte[] bytAnswer = Encoding.ASCII.GetBytes("BLAgenda UpdateSrv");
                udpClient.Send(bytAnswer, bytAnswer.Length, ipSender);
            });
            Run(delegate { Serve(httpListener.GetContext(), strFolder); });
        }

        private static void Run(ThreadStart loop)
        {
            Thread thread = new Thread(delegate()
            {
                while (true)
                {
                    try
                    {
                        loop();
                    }
                    catch (Exception)
                    {
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        private static void Serve(HttpListenerContext context, string strFolder)
        {
            string[] strParts = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).Trim('/').Split('/');
            string strPath = Path.Combine(strFolder, string.Join("/", strParts));
            byte[] bytBody = null;
            if ((strParts.Length == 1) && (strParts[0].Length > 0) && Directory.Exists(strPath))
            {
                StringBuilder sbList = new StringBuilder();
                using (MD5 md5 = MD5.Create())
                {
                    foreach (string strFile in Directory.GetFiles(strPath))
                    {
                        string strMd5 = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(strFile))).Replace("-", "").ToLower();
                        sbList.Append(strMd5 + " " + Path.GetFileName(strFile) + "\n");
                    }
                }
                bytBody = Encoding.UTF8.GetBytes(sbList.ToString());
            }
            else if ((strParts.Length == 2) && File.Exists(strPath))
            {
                bytBody = File.ReadAllBytes(strPath);
            }
            else
            {
                context.Response.StatusCode = 404;
            }
            if (bytBody != null)
            {
                context.Response.OutputStream.Write(bytBody, 0, bytBody.Length);
            }
            context.Response.Close();
        }
    }
}
