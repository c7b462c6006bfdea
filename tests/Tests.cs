/*
 * Starts the built server and client programs and checks their printed lines, and talks to the
 * server over TCP through TcpHelper, checking the messages that come back. Answer makes a link
 * whose handler answers only the first message and then hands over every message after it. Next
 * waits a limited time for each one. The last test needs no program: it pairs two helpers on their
 * own ports.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TcpHelperLib;
using TestObjectLib;
using Xunit;

namespace Tests
{
    // The tests of one class run one at a time, so those of the programs can share port 11511.
    public class Tests
    {
        const string TIME = @"\d+/\d+/\d+ \d+:\d+:\d+";

        /// <summary>
        /// A built program started under a terminal, as a user starts it; disposing presses a key.
        /// </summary>
        sealed class Program : IDisposable
        {
            readonly Process process;
            readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();

            public Program(string name)
            {
                // script runs the command under a pseudo terminal and writes its typescript to
                // /dev/null, so the program's output reaches only the redirected standard output.
                process = Process.Start(new ProcessStartInfo("script", $"-qec \"dotnet {name}.dll\" /dev/null")
                { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
                // At the end of the output e.Data is null, so the queue holds an empty string
                // instead and never a null line.
                process.OutputDataReceived += (s, e) => lines.Enqueue(e.Data ?? "");
                process.BeginOutputReadLine();
            }

            public bool Prints(string pattern)
            {
                // Each line read is dropped, matched or not, so a later call sees only the output
                // after the last match; gives up after 15 seconds.
                for (DateTime end = DateTime.Now.AddSeconds(15); DateTime.Now < end;)
                {
                    if (!lines.TryDequeue(out string line))
                        Thread.Sleep(20);
                    else if (Regex.IsMatch(line, pattern))
                        return true;
                }
                return false;
            }

            public void Dispose()
            {
                process.StandardInput.Write('q');
                bool quit = process.WaitForExit(5000);
                // Kills the process tree even after a clean exit, and before the assert, so a
                // failed assert leaves no program running.
                process.Kill(true);
                Assert.True(quit);
            }
        }

        /// <summary>
        /// Links to the server and answers its first message with the text; gives the messages after it.
        /// </summary>
        static async Task<BlockingCollection<string>> Answer(string text)
        {
            var received = new BlockingCollection<string>();
            int count = 0;
            // Connect returns null when no server listens on the port, so this fails the test at
            // once.
            Assert.NotNull(await new TcpHelper("TEST", (timestamp, lstByte, link, state) =>
            {
                received.Add(lstByte.ToStr());
                return ++count == 1 ? new ProcessingResult { StringToSendBack = text } : null;
            }).Connect(11511));
            // Drops the first message, the one answered with the text.
            Next(received);
            return received;
        }

        /// <summary>
        /// Waits at most 5 seconds, then gives default, so a silent link fails the next assert and
        /// does not hang.
        /// </summary>
        static T Next<T>(BlockingCollection<T> received) =>
            received.TryTake(out T message, 5000) ? message : default;

        [Fact]
        public async Task ServerAnswersFooCallAndStreams()
        {
            using Program server = new Program("AsyncSocketServer");
            Assert.True(server.Prints("Press any key"));

            var rpc = await Answer(Proxy.ToJson("Foo", "Apricot", 15.11, new Test { Num = 5, Str = "Mango" }));
            Assert.Equal("\"Foo()\": Echo from Server: Apricot 15.11, Mango 5", Next(rpc));

            var stream = await Answer("Start Streaming");
            Assert.Matches(TIME, Next(stream));
            Assert.Matches(TIME, Next(stream));
        }

        [Fact]
        public void ClientConnectsOnceServerStarts()
        {
            using Program client = new Program("AsyncSocketClient");
            // The client starts before any server, so its first connect is refused.
            Assert.True(client.Prints("Connection refused"));
            using Program server = new Program("AsyncSocketServer");
            Assert.True(client.Prints("RPC: .*Echo from Server: Apricot 15.11, Mango 5"));
            Assert.True(client.Prints($"STREAMING: .* \\*\\* {TIME}"));
        }

        [Fact]
        public async Task MessagesArriveWholePlainTextIsNoCallAndRefusedConnectGivesNull()
        {
            var received = new BlockingCollection<(string, RemoteProcInfo)>();
            TcpHelper listener = new TcpHelper("LISTENER", (timestamp, lstByte, link, state) =>
            {
                received.Add((lstByte.ToStr(), state.GetRpi("Foo")));
                return null;
            });
            listener.Listen(11512, null);
            TcpHelper sender = new TcpHelper("SENDER", (timestamp, lstByte, link, state) => null);
            // No one listens on 11513, so Connect catches the SocketException and returns null.
            Assert.Null(await sender.Connect(11513));
            TcpClientWrapper link = await sender.Connect(11512);

            // The 100000-character text checks that a long message still arrives as one. Plain
            // text fails to parse as JSON and "Bar" names another method, so GetRpi("Foo") gives
            // null for each.
            string[] messages = { new string('x', 100000), "Start Streaming", Proxy.ToJson("Bar", 1) };
            foreach (string message in messages)
                await link.SendAsync(message);
            foreach (string message in messages)
                Assert.Equal((message, null), Next(received));
            listener.Stop();
        }
    }
}
