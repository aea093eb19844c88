/*
 * Looks for servers by sending one UDP datagram to the BroadcastAddress setting and collecting
 * every reply that arrives within one second. The caller only picks the port; the order of the
 * result is the order in which replies arrive.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Dalmemex.Tools.Net
{
    public static class UdpBroadcast
    {
        /// <summary>
        /// Sends one datagram to the address in the setting BroadcastAddress on intPort and
        /// returns each answer of the next second as "sender address:answer text".
        /// </summary>
        public static string[] FindServer(int intPort)
        {
            List<string> lstAnswers = new List<string>();
            using (UdpClient udpClient = new UdpClient())
            {
                udpClient.EnableBroadcast = true;
                byte[] bytRequest = Encoding.ASCII.GetBytes("PWStart");
                udpClient.Send(bytRequest, bytRequest.Length, ConfigurationManager.AppSettings["BroadcastAddress"], intPort);
                DateTime dtEnd = DateTime.Now.AddSeconds(1);
                // A receive timeout raises SocketException, which ends the loop and keeps the
                // answers gathered so far; with no reply at all the result is empty.
                try
                {
                    while (DateTime.Now < dtEnd)
                    {
                        // The timeout shrinks to what is left of the second, but never below 1 ms,
                        // because 0 would mean waiting forever. For example, 300 ms left gives a
                        // 300 ms timeout, so Receive cannot overrun the deadline.
                        udpClient.Client.ReceiveTimeout = Math.Max(1, (int)(dtEnd - DateTime.Now).TotalMilliseconds);
                        IPEndPoint ipSender = null;
                        byte[] bytAnswer = udpClient.Receive(ref ipSender);
                        lstAnswers.Add(ipSender.Address + ":" + Encoding.ASCII.GetString(bytAnswer));
                    }
                }
                catch (SocketException)
                {
                }
            }
            return lstAnswers.ToArray();
        }
    }
}
