using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace TcpHelperLib
{
    /// <summary>
    /// Listens for or connects TCP links and calls the handler for each message received on them;
    /// a non-null StringToSendBack of its result is sent back on the same link.
    /// </summary>
    public class TcpHelper
    {
        readonly string name;
        internal readonly Func<DateTime, List<byte>, TcpClientWrapper, StateProperties, ProcessingResult> handler;
        readonly string host = "localhost";
        readonly List<TcpClientWrapper> links = new List<TcpClientWrapper>();
        TcpListener listener;
        internal DateTime lastInteraction = DateTime.MinValue;

        /// <param name="jsonConfigFile">Settings file in the program's own folder; it holds the host.</param>
        public TcpHelper(string name, Func<DateTime, List<byte>, TcpClientWrapper, StateProperties, ProcessingResult> handler, string jsonConfigFile = null)
        {
            this.name = name;
            this.handler = handler;
            if (jsonConfigFile != null)
            {
                host = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, jsonConfigFile))).V<string>("Host");
            }
        }

        /// <summary>Time since the last connect attempt, send or receive of this helper.</summary>
        public TimeSpan TimeSpanSinceLastInteraction => DateTime.Now - lastInteraction;

        /// <summary>
        /// Accepts links in the background; each accepted link first gets a message from this side.
        /// </summary>
        public void Listen(int port, string host)
        {
            listener = new TcpListener(Dns.GetHostAddresses(host ?? this.host)[0], port);
            listener.Start();
            Task.Run(async () =>
            {
                // Ends when Stop() makes the accept throw.
                while (true)
                {
                    _ = Start(await listener.AcceptTcpClientAsync()).SendAsync($"{name}: connected");
                }
            });
        }

        /// <summary>Connects to the settings' host; returns null when the connection fails.</summary>
        public async Task<TcpClientWrapper> Connect(int port)
        {
            lastInteraction = DateTime.Now;
            TcpClient client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port);
            }
            catch (SocketException ex)
            {
                Console.WriteLine($"{name}: {ex.Message}");
                client.Dispose();
                return null;
            }
            return Start(client);
        }

        TcpClientWrapper Start(TcpClient client)
        {
            TcpClientWrapper link = new TcpClientWrapper(this, client);
            lock (links)
            {
                links.Add(link);
            }
            _ = link.Receive();
            return link;
        }

        /// <summary>Stops listening and closes every link of this helper.</summary>
        public void Stop()
        {
            listener?.Stop();
            lock (links)
            {
                links.ForEach(link => link.Close());
            }
        }
    }
}
