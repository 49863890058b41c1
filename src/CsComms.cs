using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TestGateway
{
    /// <summary>
    /// The comms layer to the Test Gateway. Sockets and messages being built are handed out as
    /// plain int handles, kept in the tables below. Calls return 0 on success, else a non-zero code.
    /// A message goes out as one frame: the body's length as a 4-byte big-endian integer, then the
    /// body, in which an Int32 is 4 bytes big-endian and a string is its UTF-8 byte count as a
    /// 4-byte big-endian integer followed by those bytes.
    /// </summary>
    public static class CsComms
    {
        // Handle 0 is never given out, since callers use it to mean "no socket".
        private static int nextHandle = 1;
        private static readonly Dictionary<int, Socket> sockets = new Dictionary<int, Socket>();
        private static readonly Dictionary<int, MemoryStream> messages = new Dictionary<int, MemoryStream>();

        /// <summary>
        /// Connects to an IPv4 address whose first byte is in the low byte of ip, on a port given in
        /// network byte order. Returns 0 and the socket handle, or the socket error code.
        /// </summary>
        public static int Connect(UInt32 ip, short port, out int socket)
        {
            socket = 0;
            IPAddress address = new IPAddress(new byte[] { (byte)ip, (byte)(ip >> 8), (byte)(ip >> 16), (byte)(ip >> 24) });
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            try
            {
                s.Connect(new IPEndPoint(address, (ushort)IPAddress.NetworkToHostOrder(port)));
            }
            catch (SocketException ex)
            {
                s.Close();
                return ex.ErrorCode;
            }

            socket = nextHandle++;
            sockets[socket] = s;
            return 0;
        }

        public static int SetNonBlocking(int socket)
        {
            try
            {
                sockets[socket].Blocking = false;
            }
            catch (SocketException ex)
            {
                return ex.ErrorCode;
            }
            return 0;
        }

        public static int CloseSocket(int socket)
        {
            Socket s = sockets[socket];
            sockets.Remove(socket);

            try
            {
                // Shutting down first lets the peer read all that was sent before it sees the end.
                s.Shutdown(SocketShutdown.Both);
            }
            catch (SocketException ex)
            {
                return ex.ErrorCode;
            }
            finally
            {
                s.Close();
            }
            return 0;
        }

        public static int CreateDataHandle()
        {
            int handle = nextHandle++;
            messages[handle] = new MemoryStream();
            return handle;
        }

        public static void AddDataInt32(int handle, int value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);
            messages[handle].Write(bytes);
        }

        public static void AddDataString(int handle, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            AddDataInt32(handle, bytes.Length);
            messages[handle].Write(bytes);
        }

        public static void FreeDataSendHandle(int handle)
        {
            messages.Remove(handle);
        }

        public static int Send(int socket, int handle)
        {
            byte[] body = messages[handle].ToArray();
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
            body.CopyTo(frame, 4);

            Socket s = sockets[socket];
            int sent = 0;

            try
            {
                while (sent < frame.Length)
                {
                    // The socket may be non-blocking, so wait until it can take more rather than
                    // fail with WouldBlock on a full send buffer.
                    s.Poll(-1, SelectMode.SelectWrite);
                    sent += s.Send(frame, sent, frame.Length - sent, SocketFlags.None);
                }
            }
            catch (SocketException ex)
            {
                return ex.ErrorCode;
            }
            return 0;
        }
    }
}
