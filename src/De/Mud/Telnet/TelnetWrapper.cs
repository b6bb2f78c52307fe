/*
 * Connect opens the socket and raises ConnectionEstablished, and Receive then starts a background
 * thread that reads up to 1024 bytes at a time. Each chunk goes through a byte-by-byte state
 * machine that strips telnet commands, writes negotiation replies straight back to the stream and
 * passes the remaining text to DataAvailable on that thread. The state and the partial
 * subnegotiation persist between chunks, so a command split across two reads is still recognized.
 * When the stream ends or fails, the read thread disconnects and raises Disconnected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Net.Graphite.Telnet;

namespace De.Mud.Telnet {
    /// <summary>
    ///     Telnet client (RFC 854) that answers the terminal type option
    ///     (RFC 1091) and refuses every other option.
    /// </summary>
    public class TelnetWrapper {
        private const byte IAC = 255, SB = 250, SE = 240, WILL = 251, WONT = 252, DO = 253, DONT = 254, TTYPE = 24;
        private TcpClient client;
        private NetworkStream stream;
        private readonly byte[] buffer = new byte[1024];
        // 0 in text, IAC after IAC, SB in a subnegotiation, else the WILL/WONT/DO/DONT awaiting its option
        private int state;
        /// <summary>
        /// Collects the bytes after IAC SB, including the IAC that precedes SE, which is how the
        /// end is detected.
        /// </summary>
        private readonly List<byte> subnegotiation = new List<byte>();

        public event ConnectEventHandler ConnectionEstablished;
        public event EventHandler<DataAvailableEventArgs> DataAvailable;
        public event EventHandler Disconnected;

        public string Hostname { get; set; }
        public int Port { get; set; }
        public string TerminalType { get; set; }
        public string CRLF { get { return "\r\n"; } }
        public bool Connected { get; private set; }

        /// <summary>
        /// A refused connection returns quietly with Connected still false and no event, so callers
        /// must check Connected before Receive or Send, which use the stream.
        /// </summary>
        public void Connect() {
            try {
                client = new TcpClient(Hostname, Port);
            } catch (SocketException) {
                return;
            }
            stream = client.GetStream();
            Connected = true;
            ConnectionEstablished?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// IsBackground keeps this reader from holding the process open.
        /// </summary>
        public void Receive() {
            new Thread(ReadLoop) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Encoding.ASCII turns characters above 127 into '?'.
        /// </summary>
        public void Send(string text) {
            Write(Encoding.ASCII.GetBytes(text));
        }

        /// <summary>
        /// ReadLoop also calls this when the stream ends, so it can run twice for one connection.
        /// </summary>
        public void Disconnect() {
            Connected = false;
            client.Close();
        }

        private void ReadLoop() {
            int count;
            try {
                // Read returns 0 once the remote side closes. A chunk made only of commands still
                // raises DataAvailable, with an empty string.
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) {
                    DataAvailable?.Invoke(this, new DataAvailableEventArgs(Decode(count)));
                }
            } catch (IOException) {
            } catch (ObjectDisposedException) {
            }
            Disconnect();
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Bytes map one to one to chars. For example, IAC at the end of one chunk followed by DO
        /// 24 in the next still gets its WILL reply.
        /// </summary>
        private string Decode(int count) {
            var text = new StringBuilder();
            for (int i = 0; i < count; i++) {
                byte b = buffer[i];
                if (state == 0) {
                    if (b == IAC) state = IAC; else text.Append((char)b);
                } else if (state == IAC) {
                    // IAC IAC is an escaped data byte 255.
                    if (b == IAC) text.Append((char)b);
                    // The state becomes the command byte itself, so after IAC DO the next byte is
                    // read as DO's option. Other two-byte commands fall back to text.
                    state = b == SB || (b >= WILL && b <= DONT) ? b : 0;
                } else if (state == SB) {
                    if (b == SE && subnegotiation.LastOrDefault() == IAC) {
                        // TTYPE followed by 1 (SEND) is answered with IS (0) and TerminalType,
                        // which must be set by then because GetBytes throws on null.
                        if (subnegotiation.Take(2).SequenceEqual(new byte[] { TTYPE, 1 })) {
                            Write(new byte[] { IAC, SB, TTYPE, 0 }.Concat(Encoding.ASCII.GetBytes(TerminalType)).Concat(new[] { IAC, SE }).ToArray());
                        }
                        subnegotiation.Clear();
                        state = 0;
                    } else {
                        subnegotiation.Add(b);
                    }
                } else {
                    // DO 24 gets WILL 24 and any other DO gets WONT. For example, IAC DO 1 gets
                    // IAC WONT 1, WILL gets DONT, and WONT or DONT get no reply.
                    if (state == DO) Write(IAC, b == TTYPE ? WILL : WONT, b);
                    if (state == WILL) Write(IAC, DONT, b);
                    state = 0;
                }
            }
            return text.ToString();
        }

        private void Write(params byte[] bytes) {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}// -- namespace
