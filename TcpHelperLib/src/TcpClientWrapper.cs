using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace TcpHelperLib
{
    /// <summary>
    /// One TCP link. Each message is framed as its length (4 bytes), the sender's time (8 bytes)
    /// and its UTF-8 text.
    /// </summary>
    public class TcpClientWrapper
    {
        const int HEADER_SIZE = 12;
        readonly TcpHelper helper;
        readonly TcpClient client;
        readonly NetworkStream stream;

        internal TcpClientWrapper(TcpHelper helper, TcpClient client)
        {
            this.helper = helper;
            this.client = client;
            stream = client.GetStream();
            RemoteEndPoint = client.Client.RemoteEndPoint;
        }

        public EndPoint RemoteEndPoint { get; }

        /// <summary>False once the link is closed by either side.</summary>
        public bool IsConnected { get; private set; } = true;

        /// <summary>Sends one message; throws when the link is closed.</summary>
        public async Task SendAsync(string message)
        {
            byte[] text = Encoding.UTF8.GetBytes(message);
            byte[] frame = new byte[HEADER_SIZE + text.Length];
            BitConverter.TryWriteBytes(frame.AsSpan(0, 4), text.Length);
            BitConverter.TryWriteBytes(frame.AsSpan(4, 8), DateTime.Now.ToBinary());
            text.CopyTo(frame, HEADER_SIZE);
            await stream.WriteAsync(frame);
            helper.lastInteraction = DateTime.Now;
        }

        internal async Task Receive()
        {
            StateProperties state = new StateProperties();
            byte[] header = new byte[HEADER_SIZE];
            try
            {
                // Ends when the link is closed, which makes the read throw.
                while (true)
                {
                    await stream.ReadExactlyAsync(header);
                    byte[] text = new byte[BitConverter.ToInt32(header, 0)];
                    await stream.ReadExactlyAsync(text);
                    helper.lastInteraction = DateTime.Now;
                    state.Message = Encoding.UTF8.GetString(text);

                    ProcessingResult result = helper.handler(DateTime.FromBinary(BitConverter.ToInt64(header, 4)), new List<byte>(text), this, state);
                    if (result?.StringToSendBack != null)
                    {
                        await SendAsync(result.StringToSendBack);
                    }
                }
            }
            finally
            {
                Close();
            }
        }

        internal void Close()
        {
            IsConnected = false;
            client.Dispose();
        }
    }
}
