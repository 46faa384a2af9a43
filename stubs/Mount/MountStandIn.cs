/*
 * Stand-in for an LX200-protocol telescope mount, for running the driver on a machine without one.
 * It listens on TCP (127.0.0.1 port 9999 unless an address and port are given), serves one
 * connection at a time and takes the next after a drop. It keeps its own pointing, target, site,
 * clock, tracking and motion state and computes every answer from it: a goto or a home slew moves
 * the position over a few seconds, a direction move runs at the chosen rate until stopped, and an
 * untracked mount drifts with the sky. Replies are Latin-1, so the degree sign goes out as byte
 * 0xDF. Each command received is printed on standard output.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ObvaNex.MountStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IPAddress address = args.Length > 0 ? IPAddress.Parse(args[0]) : IPAddress.Loopback;
            int port = args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 9999;
            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("Mount stand-in listening on " + address + ":" + port);
            Mount mount = new Mount();
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("Client connected.");
                    try
                    {
                        Serve(client.GetStream(), mount);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Connection ended: " + ex.Message);
                    }
                    Console.WriteLine("Client disconnected.");
                }
            }
        }

        /// <summary>
        /// A command runs from ':' to '#', with any ':' inside it kept; bytes outside a command are
        /// ignored.
        /// </summary>
        private static void Serve(NetworkStream stream, Mount mount)
        {
            StringBuilder command = null;
            int value;
            while ((value = stream.ReadByte()) >= 0)
            {
                char ch = (char)value;
                if (command == null && ch == ':')
                {
                    command = new StringBuilder(":");
                }
                else if (command != null)
                {
                    command.Append(ch);
                    if (ch == '#')
                    {
                        string text = command.ToString();
                        command = null;
                        string reply = mount.Execute(text);
                        Console.WriteLine(text + " -> " + (reply ?? "(no reply)"));
                        if (reply != null)
                        {
                            byte[] bytes = Encoding.GetEncoding(28591).GetBytes(reply);
                            stream.Write(bytes, 0, bytes.Length);
                        }
                    }
                }
            }
        }
    }
}
