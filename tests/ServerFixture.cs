/*
 * Starts the bus process and the recon server once for the Server collection, then joins the bus
 * as node TestStation to send commands and record every event it subscribes to. The constructor
 * order matters: the application base and the current directory are fixed before the server's Main
 * runs, the bus must print listening before the server starts, and the server must report that it
 * started before the station connects. The server's console output is captured in a synchronized
 * writer and the bus output in a locked list; both grow for the whole run and the tests search
 * them. Received messages go into one locked, append-only list, which queries filter by message ID
 * and condition.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Google.Protobuf;
using NovelBusInterface;
using NovelBusNodeSocketCS;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    /// <summary>
    /// Starts the bus stand-in on loopback and the recon server as its Main does, once for all
    /// tests, and joins the bus as a station node that sends commands and collects events.
    /// </summary>
    public class ServerFixture : INovelBusNodeNotify, IDisposable
    {
        /// <summary>
        /// Every command and status name is built by prefixing it with these two; Commands yields
        /// six names per prefix, sent as _Command and answered as _Event.
        /// </summary>
        private static readonly string[] Prefixes = { "ReconServer_MPH_", "ReconServer_PH_" };

        /// <summary>The twelve commands the server takes, without their _Command or _Event suffix.</summary>
        public static readonly string[] Commands = Prefixes.SelectMany(prefix => new[] { "InitRecon", "StartRecon", "StopRecon", "PauseRecon", "ContinueRecon", "Query_ReconEngineInfo" }
            .Select(name => prefix + name)).ToArray();

        /// <summary>
        /// The MPH re-init writes its config folder into this template; the constructor empties
        /// that entry so a test can detect the write.
        /// </summary>
        public static readonly string TemplatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Config", "Algorithm", "Templates", "Recon", "MPHConfig_Template.ini");

        private readonly Process bus;
        private readonly List<string> busOutput = new List<string>();
        /// <summary>
        /// Console writes reach this only through serverOut, and ServerOutput locks that same
        /// writer while reading.
        /// </summary>
        private readonly StringWriter serverOutput = new StringWriter();
        private readonly TextWriter serverOut;
        private readonly List<BusMessage> received = new List<BusMessage>();
        /// <summary>
        /// Set after registration has been answered and the subscriptions made; the constructor
        /// waits on it.
        /// </summary>
        private readonly ManualResetEventSlim registered = new ManualResetEventSlim();
        public NovelBusNodeSocket Station { get; private set; }

        public ServerFixture()
        {
            // The test runner's domain names the bin folder without the trailing separator that
            // a program's domain has, and the code relies on it: give it back.
            AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            // Trims and then appends, so exactly one separator ends the base whether or not one
            // was present.
            setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // From here on, relative paths in the tests and in the server resolve from the bin
            // folder.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            File.WriteAllText(TemplatePath, "[MPHRecon]\nMPHConfigFolder = \n");

            // Output is redirected so that the constructor can wait for the bus's listening line.
            bus = Process.Start(new ProcessStartInfo("mono", "NovelBus.exe")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            bus.OutputDataReceived += (sender, e) => { lock (busOutput) { busOutput.Add(e.Data); } };
            bus.BeginOutputReadLine();
            // A failure here throws from the fixture constructor, which fails every test in the
            // collection.
            Assert.True(WaitUntil(() => BusOutput.Contains("listening"), 10000), "the bus did not start");

            serverOut = TextWriter.Synchronized(serverOutput);
            // From here on, Console output of the whole process, the server included, goes into
            // serverOutput.
            Console.SetOut(serverOut);
            // Main runs on a background thread, so a Main that keeps running neither blocks the
            // constructor nor holds the process open.
            new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
            Assert.True(WaitUntil(() => ServerOutput.Contains("NovelReconServer started"), 20000), "the server did not start");

            Station = new NovelBusNodeSocket("TestStation") { BusNodeNotify = this };
            // Registration completes asynchronously through OnRegistResult, which sets registered.
            Assert.True(Station.Init("127.0.0.1", 20020, 5000));
            Assert.True(registered.Wait(5000));
        }

        public string BusOutput
        {
            get { lock (busOutput) { return string.Join("\n", busOutput); } }
        }

        public string ServerOutput
        {
            get { lock (serverOut) { return serverOutput.ToString(); } }
        }

        /// <summary>
        /// Checks the condition before the time, so a true condition returns at once; a false one
        /// is retried every 50 ms until more than milliseconds have passed.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        public void Send(string messageID, IMessage message)
        {
            Send(messageID, message.ToByteArray());
        }

        public void Send(string messageID, byte[] data)
        {
            // Broadcasts with this node as sender; replies come back through OnReceiveMessage.
            Station.BroadcastMessage(messageID, "TestStation", data);
        }

        /// <summary>The payloads received so far for messageID, parsed by parser.</summary>
        public List<T> Received<T>(string messageID, MessageParser<T> parser) where T : IMessage<T>
        {
            lock (received)
            {
                // Reparses every stored payload for the ID on each call, so polling callers get
                // fresh objects from the whole history.
                return received.Where(m => m.sMessageID == messageID).Select(m => parser.ParseFrom(m.pData)).ToList();
            }
        }

        public List<byte[]> Received(string messageID)
        {
            lock (received)
            {
                return received.Where(m => m.sMessageID == messageID).Select(m => m.pData).ToList();
            }
        }

        /// <summary>Waits until a payload for messageID parsed by parser meets condition, and returns it.</summary>
        public T WaitFor<T>(string messageID, MessageParser<T> parser, Func<T, bool> condition, int milliseconds = 10000) where T : IMessage<T>
        {
            T found = default(T);
            // The lambda stores the first match in found while polling; on timeout the assertion
            // fails, naming the message ID.
            Assert.True(WaitUntil(() => (found = Received(messageID, parser).FirstOrDefault(condition)) != null, milliseconds), "no " + messageID);
            return found;
        }

        public void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo)
        {
            // Seven status events per prefix are added to the twelve command replies, all
            // subscribed with the _Event suffix.
            IEnumerable<string> statuses = Prefixes.SelectMany(prefix => new[] { "ReconResult", "ReconProcess", "Complete", "Error", "ReconStep", "ReconLog", "ServerError" }
                .Select(name => prefix + name));
            busNode.SubscribeMessage(Commands.Concat(statuses).Select(name => name + "_Event").ToList());
            registered.Set();
        }

        public void OnReceiveMessage(INovelBusNode busNode, BusMessage message)
        {
            lock (received)
            {
                received.Add(message);
            }
        }

        public void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID) { }
        public void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName) { }
        public void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName) { }
        public void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen) { }
        public void OnUnregistNotify(INovelBusNode busNode) { }

        public void Dispose()
        {
            // Only the bus process is ended; the server runs on a background thread, which ends
            // with the process.
            if (!bus.HasExited)
            {
                bus.Kill();
            }
        }
    }

    /// <summary>
    /// Test classes marked Collection("Server") share this one ServerFixture and do not run in
    /// parallel with each other.
    /// </summary>
    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
