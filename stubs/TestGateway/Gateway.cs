// A stand-in for the Test Gateway server, which can't be had here. It listens on 127.0.0.1:3422,
// takes connections one after another and prints each message it receives as one line, its
// fields joined by " | ". It runs until stopped.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TestGateway
{
    /// <summary>
    /// Stand-in for the Test Gateway server: reads the frames that CsComms sends and prints them.
    /// </summary>
    class Gateway
    {
        static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 3422);
            listener.Start();
            Console.WriteLine("Test Gateway stand-in listening on 127.0.0.1:3422");

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] length = new byte[4];

                    // A connection closed before a whole frame arrives prints nothing.
                    while (ReadFull(stream, length))
                    {
                        byte[] body = new byte[BinaryPrimitives.ReadInt32BigEndian(length)];
                        if (!ReadFull(stream, body))
                            break;
                        Console.WriteLine(Decode(body));
                    }
                }
            }
        }

        static bool ReadFull(NetworkStream stream, byte[] buffer)
        {
            return stream.ReadAtLeast(buffer, buffer.Length, false) == buffer.Length;
        }

        // The frame carries no field types, so the UpdateMessage layout decides them: one Int32,
        // then strings to the end of the body.
        static string Decode(byte[] body)
        {
            List<string> fields = new List<string>();
            fields.Add(BinaryPrimitives.ReadInt32BigEndian(body).ToString());

            int at = 4;
            while (at < body.Length)
            {
                int count = BinaryPrimitives.ReadInt32BigEndian(body.AsSpan(at));
                fields.Add(Encoding.UTF8.GetString(body, at + 4, count));
                at += 4 + count;
            }
            return string.Join(" | ", fields);
        }
    }
}
