/*
 * Finds SQL Server instances by sending one UDP datagram to port 1434, the SQL Server Browser
 * port, and collecting replies for about three seconds. GetInstances starts a SqlBrowserReceiver,
 * sleeps, stops it and returns the distinct names gathered. The receiver keeps re-arming an
 * asynchronous receive until stopped and turns each reply into server\instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;

namespace Ixretix.DataAccess
{
    public class SqlBrowser
    {
        public static List<string> GetInstances()
        {
            SqlBrowserReceiver receiver = new SqlBrowserReceiver();
            receiver.StartReceiving();
            int i = 0;
            // Three one-second sleeps set the reply window; replies that arrive later are not
            // seen.
            while (i < 3)
            {
                Thread.Sleep(1000);
                i++;
            }
            receiver.StopReceiving();

            return receiver.SqlServers.Distinct().ToList<string>();
        }
    }

    internal class SqlBrowserReceiver
    {
        private UdpClient local;
        private bool stop;
        public List<string> SqlServers;
        public SqlBrowserReceiver() { }

        public void StartReceiving()
        {
            SqlServers = new List<string>();
            byte[] data = BitConverter.GetBytes(0x02);
            local = new UdpClient();
            local.EnableBroadcast = true;
            // The AppSettings key SqlBrowser, where set, names the address asked instead of the broadcast.
            local.Send(
                data, data.Length,
                new IPEndPoint(IPAddress.Parse(System.Configuration.ConfigurationManager.AppSettings["SqlBrowser"] ?? IPAddress.Broadcast.ToString()), 1434)
            );
            Receive();
        }

        public void StopReceiving()
        {
            stop = true;
            // Closing the socket makes the pending receive complete with an error, which
            // receiveBroadcastResponses catches. Setting stop first keeps it from re-arming.
            local.Client.Close();
        }

        private void Receive()
        {
            local.BeginReceive(
                new AsyncCallback(receiveBroadcastResponses),
                null
            );
        }

        private void receiveBroadcastResponses(IAsyncResult result)
        {
            Regex pattern = new Regex(@"ServerName;(.+?);InstanceName;(.+?);");

            try
            {
                var source = new IPEndPoint(0, 0);
                byte[] recieve_byte_array = local.EndReceive(result, ref source);
                string received = Encoding.ASCII.GetString(recieve_byte_array);

                // Match takes the first ServerName and InstanceName pair in a reply, each captured
                // lazily up to the next semicolon.
                var match = pattern.Match(received);
                if (match.Success)
                {
                    SqlServers.Add(match.Groups[1].ToString() + @"\" + match.Groups[2].ToString());
                }
            }
            catch { }
            finally
            {
                if (!stop)
                {
                    Receive();
                }
            }
        }
    }

}
