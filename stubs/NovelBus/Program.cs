// Stand-in for the platform's message bus. It listens on 127.0.0.1 at the port given (default:
// the one in ReconConfig.ini), registers the nodes that connect, keeps their subscriptions and
// routes each broadcast to the nodes subscribed to its ID. It is also a console node: a line
// "MessageID TypeName {json}" sends that message (TypeName a message of the stubs' schemas, or
// "text" for a raw text payload), and every message it routes is printed field by field.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using NovelBusInterface;
using NovelHelper;

namespace NovelBus
{
    class Program
    {
        private class Node
        {
            public string Name;
            public Stream Stream;
            public HashSet<string> Subscriptions = new HashSet<string>();
        }

        private static readonly List<Node> nodes = new List<Node>();
        private const string ConsoleName = "NovelBusConsole";

        static void Main(string[] args)
        {
            string iniPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Config", "Algorithm", "Templates", "Recon", "ReconConfig.ini");
            int port = int.Parse(args.Length > 0 ? args[0] : IniHelper.Read("BusNodeSocket", "Port", "20020", iniPath));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Print("NovelBus listening on 127.0.0.1:" + port);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    SendFromConsole(line.Trim());
                }
                catch (Exception ex)
                {
                    Print("cannot send: " + ex.Message);
                }
            }
            Thread.Sleep(Timeout.Infinite);
        }

        private static void Serve(TcpClient client)
        {
            Node node = new Node { Name = "?", Stream = client.GetStream() };
            lock (nodes)
            {
                nodes.Add(node);
            }
            string command;
            string[] texts;
            byte[] data;
            try
            {
                while (BusFrame.Read(node.Stream, out command, out texts, out data))
                {
                    if (command == "Regist")
                    {
                        node.Name = texts[0];
                        Print(node.Name + " registered");
                        BusFrame.Write(node.Stream, "RegistResult", new[] { "True", "" }, null);
                    }
                    else if (command == "Subscribe")
                    {
                        lock (nodes)
                        {
                            node.Subscriptions.UnionWith(texts);
                        }
                        Print(node.Name + " subscribed to " + texts.Length + ": " + string.Join(", ", texts));
                    }
                    else if (command == "Message")
                    {
                        Route(texts[0], texts[1], data);
                    }
                }
            }
            catch (IOException)
            {
            }
            lock (nodes)
            {
                nodes.Remove(node);
            }
            Print(node.Name + " left");
        }

        private static void Route(string messageID, string sender, byte[] data)
        {
            StringBuilder text = new StringBuilder(messageID + " from " + sender + ":");
            foreach (string field in Describe(data))
            {
                text.Append(Environment.NewLine + "  " + field);
            }
            Print(text.ToString());

            List<Node> receivers;
            lock (nodes)
            {
                receivers = nodes.Where(n => n.Subscriptions.Contains(messageID)).ToList();
            }
            foreach (Node receiver in receivers)
            {
                try
                {
                    BusFrame.Write(receiver.Stream, "Message", new[] { messageID, sender }, data);
                }
                catch (IOException ex)
                {
                    Print("cannot reach " + receiver.Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>"MessageID TypeName {json}", or "MessageID text payload".</summary>
        private static void SendFromConsole(string line)
        {
            string[] parts = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2)
            {
                return;
            }
            string body = parts.Length > 2 ? parts[2] : "";
            byte[] data;
            if (parts[1] == "text")
            {
                data = Encoding.UTF8.GetBytes(body);
            }
            else
            {
                Type type = typeof(BusFrame).Assembly.GetTypes().FirstOrDefault(t => t.Name == parts[1] && typeof(IMessage).IsAssignableFrom(t));
                if (type == null)
                {
                    throw new ArgumentException("no message type " + parts[1]);
                }
                MessageDescriptor descriptor = (MessageDescriptor)type.GetProperty("Descriptor").GetValue(null);
                data = JsonParser.Default.Parse(body == "" ? "{}" : body, descriptor).ToByteArray();
            }
            Route(parts[0], ConsoleName, data);
        }

        /// <summary>The payload's protobuf fields as "number: value", or its text when it is not protobuf.</summary>
        private static List<string> Describe(byte[] data)
        {
            List<string> fields = new List<string>();
            try
            {
                CodedInputStream input = new CodedInputStream(data);
                uint tag;
                while ((tag = input.ReadTag()) != 0)
                {
                    int number = WireFormat.GetTagFieldNumber(tag);
                    switch (WireFormat.GetTagWireType(tag))
                    {
                        case WireFormat.WireType.Varint:
                            fields.Add(number + ": " + input.ReadUInt64());
                            break;
                        case WireFormat.WireType.Fixed32:
                            fields.Add(number + ": " + input.ReadFloat());
                            break;
                        case WireFormat.WireType.Fixed64:
                            fields.Add(number + ": " + input.ReadDouble());
                            break;
                        case WireFormat.WireType.LengthDelimited:
                            fields.Add(number + ": " + Printable(input.ReadBytes().ToByteArray()));
                            break;
                        default:
                            throw new InvalidDataException();
                    }
                }
            }
            catch (Exception)
            {
                return new List<string> { "text: " + Encoding.UTF8.GetString(data) };
            }
            return fields;
        }

        private static string Printable(byte[] bytes)
        {
            string text = Encoding.UTF8.GetString(bytes);
            return text.Any(c => char.IsControl(c) || c == '\uFFFD') ? BitConverter.ToString(bytes) : "\"" + text + "\"";
        }

        private static void Print(string text)
        {
            lock (nodes)
            {
                Console.WriteLine(text);
            }
        }
    }
}
