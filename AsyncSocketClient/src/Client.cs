/*
 * Console client that keeps two TCP connections, streaming and RPC, to the same port. A one-second
 * timer reconnects either one once its helper has been idle over ten seconds and its wrapper is
 * missing or disconnected. Each helper's callback logs the message through CommonHandler and
 * returns a reply. The streaming side replies only to the first message after each reconnect,
 * while the RPC side replies to every message with a JSON call. Both helpers are stopped after a
 * key press.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using TestObjectLib;
using TcpHelperLib;

namespace AsyncSocketClient
{
    class Client
    {
        private const int port = 11511;
        /// <summary>
        /// A single slot keeps one timer tick at a time in the reconnect section, because ticks
        /// fire every second while an awaited Connect may take longer.
        /// </summary>
        private static SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
        private static System.Threading.Timer timer;

        private static bool isStreaming = false;
        private const string START_STREAMING = "Start Streaming";

        static TcpHelper clientStream = null;
        static TcpClientWrapper tcwStream = null;

        static TcpHelper clientRpc = null;
        static TcpClientWrapper tcwRpc = null;

        private static void Main(string[] args)
        {
            Console.WriteLine("Async. Socket CLIENT");

            // Due time 0 and period 1000 ms, so the first check runs at once and then every
            // second.
            timer = new System.Threading.Timer(async (o) =>
            {
                int idleSeconds = 10;

                await semaphore.WaitAsync();

                // The helpers are assigned after the timer starts, so early ticks can see null and
                // skip them.
                if ((clientStream != null) && (clientStream.TimeSpanSinceLastInteraction > TimeSpan.FromSeconds(idleSeconds)))
                {
                    if ((tcwStream == null) || (!tcwStream.IsConnected))
                    {
                        Console.WriteLine("Connection Timer: STREAMING");
                        // Cleared so the first message on the new connection sends START_STREAMING
                        // again.
                        isStreaming = false;
                        tcwStream = await clientStream.Connect(port);
                    }
                }
                if ((clientRpc != null) && (clientRpc.TimeSpanSinceLastInteraction > TimeSpan.FromSeconds(idleSeconds)))
                {
                    if ((tcwRpc == null) || (!tcwRpc.IsConnected))
                    {
                        Console.WriteLine("Connection Timer: RPC");
                        tcwRpc = await clientRpc.Connect(port);
                    }
                }

                semaphore.Release();
            }, null, 0, 1000);

            clientStream = new TcpHelper("STREAMING-CLIENT", (timestamp, lstByte, clientWrapper, dctState) =>
            {
                CommonHandler("STREAMING", timestamp, clientStream, clientWrapper, lstByte);

                // Only the first message after a connect gets the start string; later messages
                // return null.
                if (!isStreaming)
                {
                    isStreaming = true;
                    return new ProcessingResult() { StringToSendBack = START_STREAMING };
                }
                else
                {
                    return null;
                }
            });

            clientRpc = new TcpHelper("RPC-CLIENT", (timestamp, lstByte, clientWrapper, dctState) =>
            {
                CommonHandler("RPC", timestamp, clientRpc, clientWrapper, lstByte);

                return new ProcessingResult() { StringToSendBack = Proxy.ToJson("Foo", "Apricot", 15.11, new Test { Num = 5, Str = "Mango" }) };
            });

            Console.WriteLine("Press any key to quit...");
            Console.ReadKey();

            clientStream.Stop();
            clientRpc.Stop();
        }

        private static void CommonHandler(string name, DateTime timestamp, TcpHelper clientHelper, TcpClientWrapper clientWrapper, List<byte> lstByte)
        {
            // Age of the message; for example, a timestamp 2000 ms old gives a 2 s difference,
            // which is over 1500 ms and logs a delay warning.
            TimeSpan tsDiff = DateTime.Now - timestamp;
            if (tsDiff > TimeSpan.FromMilliseconds(1500))
            {
                Console.WriteLine($"******** {name}:  Large Delay: {tsDiff}, exceeds limit of 1500 ms");
            }

            Console.WriteLine($"{name}: {timestamp} ** {lstByte.ToStr()}");
        }
    }
}
