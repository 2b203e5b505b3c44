// Stand-in for the platform's message bus client (NovelBusInterface, NovelBusNodeSocketCS): a
// node connects over TCP to the bus program (stubs/NovelBus), registers by name, subscribes to
// message IDs and broadcasts messages, which the bus routes to the nodes subscribed to them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NovelLogManagement;

namespace NovelBusInterface
{
    public class BusMessage
    {
        public string sMessageID;
        public byte[] pData;
    }

    public delegate void ReceiveMessageDelegate(INovelBusNode busNode, BusMessage busMessage);

    public interface INovelBusNode
    {
        string BusNodeName { get; }
        int SubscribeMessage(List<string> messageIDs);
        int BroadcastMessage(string messageID, string senderName, byte[] data);
    }

    public interface INovelBusNodeNotify
    {
        void OnReceiveMessage(INovelBusNode busNode, BusMessage message);
        void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID);
        void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName);
        void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName);
        void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen);
        void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo);
        void OnUnregistNotify(INovelBusNode busNode);
    }

    /// <summary>
    /// The frames of the bus protocol: a 4-byte length, then the command word and its strings
    /// (Regist name; RegistResult ok error; Subscribe id...; Message id sender data).
    /// </summary>
    public static class BusFrame
    {
        public static void Write(Stream stream, string command, string[] texts, byte[] data)
        {
            MemoryStream body = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(body, Encoding.UTF8);
            writer.Write(command);
            writer.Write(texts.Length);
            foreach (string text in texts)
            {
                writer.Write(text ?? "");
            }
            writer.Write(data == null ? 0 : data.Length);
            if (data != null)
            {
                writer.Write(data);
            }
            writer.Flush();
            byte[] frame = body.ToArray();
            lock (stream)
            {
                stream.Write(BitConverter.GetBytes(frame.Length), 0, 4);
                stream.Write(frame, 0, frame.Length);
                stream.Flush();
            }
        }

        /// <summary>Reads one frame; false at the end of the stream.</summary>
        public static bool Read(Stream stream, out string command, out string[] texts, out byte[] data)
        {
            command = null;
            texts = null;
            data = null;
            byte[] length = ReadExactly(stream, 4);
            if (length == null)
            {
                return false;
            }
            byte[] frame = ReadExactly(stream, BitConverter.ToInt32(length, 0));
            if (frame == null)
            {
                return false;
            }
            BinaryReader reader = new BinaryReader(new MemoryStream(frame), Encoding.UTF8);
            command = reader.ReadString();
            texts = new string[reader.ReadInt32()];
            for (int i = 0; i < texts.Length; i++)
            {
                texts[i] = reader.ReadString();
            }
            data = reader.ReadBytes(reader.ReadInt32());
            return true;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    return null;
                }
                read += n;
            }
            return buffer;
        }
    }
}

namespace NovelBusNodeSocketCS
{
    using NovelBusInterface;

    public class NovelBusNodeSocket : INovelBusNode
    {
        private TcpClient client = null;
        private NetworkStream stream = null;

        public NovelBusNodeSocket(string busNodeName)
        {
            BusNodeName = busNodeName;
        }

        public string BusNodeName { get; private set; }

        public INovelBusNodeNotify BusNodeNotify { get; set; }

        /// <summary>
        /// Connects to the bus and asks to register; the bus answers through OnRegistResult.
        /// False when the bus cannot be reached within timeout milliseconds.
        /// </summary>
        public bool Init(string ip, int port, int timeout)
        {
            try
            {
                client = new TcpClient();
                if (!client.ConnectAsync(ip, port).Wait(timeout))
                {
                    return false;
                }
                stream = client.GetStream();
                new Thread(ReadLoop) { IsBackground = true, Name = "BusNode " + BusNodeName }.Start();
                BusFrame.Write(stream, "Regist", new[] { BusNodeName }, null);
                return true;
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelBusNodeSocket", "Init", "connect {0}:{1} failed: {2}", ip, port, ex.Message);
                return false;
            }
        }

        public int SubscribeMessage(List<string> messageIDs)
        {
            return Send("Subscribe", messageIDs.ToArray(), null);
        }

        public int BroadcastMessage(string messageID, string senderName, byte[] data)
        {
            return Send("Message", new[] { messageID, senderName }, data);
        }

        private int Send(string command, string[] texts, byte[] data)
        {
            try
            {
                BusFrame.Write(stream, command, texts, data);
                return 0;
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.Error, "NovelBusNodeSocket", command, "send failed: {0}", ex.Message);
                return -1;
            }
        }

        private void ReadLoop()
        {
            string command;
            string[] texts;
            byte[] data;
            while (BusFrame.Read(stream, out command, out texts, out data))
            {
                try
                {
                    if (command == "RegistResult")
                    {
                        BusNodeNotify.OnRegistResult(this, texts[0] == "True", texts[1]);
                    }
                    else if (command == "Message")
                    {
                        BusNodeNotify.OnReceiveMessage(this, new BusMessage { sMessageID = texts[0], pData = data });
                    }
                }
                catch (Exception ex)
                {
                    NovelLog.WriteLog(Log4NetLevel.Error, "NovelBusNodeSocket", command, "callback failed: {0}", ex);
                }
            }
            BusNodeNotify.OnUnregistNotify(this);
        }
    }
}
