/*
 * Drives MPH and Tomo reconstruction only through bus messages sent by the shared ServerFixture
 * station, then waits for the events the server broadcasts back and parses them as protobuf
 * messages. The task-limit tests use reflection to reach the helpers' private task managers and
 * fill every run slot with blocked tasks, so that a queued start can be seen waiting before
 * release. Events pile up in the fixture for the whole run, so assertions filter by ReconID or
 * token, or count from a value taken first, rather than expecting an empty log. Some tests call
 * the helpers' status callbacks directly to check how statuses map to event IDs.
 */
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Google.Protobuf;
using NovelBusMessageDefine;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    /// <summary>MPH and Tomo reconstruction driven by bus commands, as the station drives it.</summary>
    [Collection("Server")]
    public class ReconBusTests
    {
        private readonly ServerFixture server;

        public ReconBusTests(ServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Reads a private instance field by name; with a wrong name GetField returns null and the
        /// GetValue call throws, which fails the test.
        /// </summary>
        private static T PrivateField<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        /// <summary>Occupies every place of a task manager until the returned event is set.</summary>
        private static ManualResetEventSlim Occupy(CommonTaskManager manager)
        {
            // Queues TaskMaxRunNum tasks that each block on release for up to 60 s, so anything
            // queued after them waits until Set is called or that time runs out.
            ManualResetEventSlim release = new ManualResetEventSlim();
            for (int i = 0; i < manager.TaskMaxRunNum; i++)
            {
                manager.Run(() => release.Wait(60000));
            }
            return release;
        }

        /// <summary>
        /// Uses WaitFor's default 10 s; WaitFor asserts, so a timeout fails the test instead of
        /// returning null.
        /// </summary>
        private ReconStatus WaitForStatus(string eventID, string reconID, string statusType)
        {
            return server.WaitFor(eventID, ReconStatus.Parser, s => s.ReconID == reconID && s.StatusType == statusType);
        }

        [Fact]
        public void MPHStartGivesTheResultAndTheEngineStatuses()
        {
            // An otherwise empty parameter is enough for result 0 and for start, progress and
            // complete statuses, each on its own event.
            server.Send("ReconServer_MPH_StartRecon_Command", new MPHReconParam_Proto_Ex { ReconID = "mph-1" });

            ReconResult_Proto result = server.WaitFor("ReconServer_MPH_ReconResult_Event", ReconResult_Proto.Parser, r => r.ReconID == "mph-1");
            Assert.Equal(0, result.Result);
            WaitForStatus("ReconServer_MPH_StartRecon_Event", "mph-1", "Alg_Start");
            WaitForStatus("ReconServer_MPH_ReconProcess_Event", "mph-1", "Alg_Progress");
            WaitForStatus("ReconServer_MPH_Complete_Event", "mph-1", "Alg_Complete");
        }

        [Fact]
        public void MPHStartBeyondTheLimitWaitsInTheQueueAndKeepsOneEnginePerReconID()
        {
            // With every MPH slot taken, the start cannot run, and after 6 s no result for
            // mph-queued may be present.
            ManualResetEventSlim release = Occupy(PrivateField<MPHReconTaskManager>(MPHReconTaskHelper.Instance, "m_MPHReconTaskManager"));
            server.Send("ReconServer_MPH_StartRecon_Command", new MPHReconParam_Proto_Ex { ReconID = "mph-queued" });
            Thread.Sleep(6000);
            Assert.DoesNotContain(server.Received("ReconServer_MPH_ReconResult_Event", ReconResult_Proto.Parser), r => r.ReconID == "mph-queued");

            release.Set();
            // Once released, the queued start must report within 12 s; the engine it registered
            // under its ReconID is then captured.
            server.WaitFor("ReconServer_MPH_ReconResult_Event", ReconResult_Proto.Parser, r => r.ReconID == "mph-queued", 12000);
            MPHRecon.IMPHRecon engine = MPHReconTaskHelper.Instance.m_ReconCoreDictionary["mph-queued"];

            // A second start with the same ReconID must reuse that engine: Assert.Same compares
            // references, so a new engine object fails the test.
            server.Send("ReconServer_MPH_StartRecon_Command", new MPHReconParam_Proto_Ex { ReconID = "mph-queued" });
            Assert.True(ServerFixture.WaitUntil(() => server.Received("ReconServer_MPH_ReconResult_Event", ReconResult_Proto.Parser).Count(r => r.ReconID == "mph-queued") == 2, 12000));
            Assert.Same(engine, MPHReconTaskHelper.Instance.m_ReconCoreDictionary["mph-queued"]);
        }

        [Theory]
        [InlineData("ReconServer_MPH_")]
        [InlineData("ReconServer_PH_")]
        public void StopPauseContinueReachTheEngineOfAStartedReconIDWithTheMatchingPayloadOnly(string prefix)
        {
            string reconID = prefix + "ctl";
            // Tomo starts also carry a ReconType, here FBP, a type the Tomo limit test shows being
            // run.
            IMessage startParam = prefix == "ReconServer_MPH_" ? (IMessage)new MPHReconParam_Proto_Ex { ReconID = reconID } : new TomoReconParam_Proto_Ex { ReconID = reconID, ReconType = "FBP" };
            server.Send(prefix + "StartRecon_Command", startParam);
            server.WaitFor(prefix + "ReconResult_Event", ReconResult_Proto.Parser, r => r.ReconID == reconID);

            foreach (string verb in new[] { "Stop", "Pause", "Continue" })
            {
                string eventID = prefix + verb + "Recon_Event";
                // Each verb goes out three times: to an ID never started, with a mismatched
                // payload, and correctly; only the last may produce this verb's status for
                // reconID.
                server.Send(prefix + verb + "Recon_Command", new ReconCommand { ReconID = "never-started", CommandPayload = "Alg_" + verb });
                server.Send(prefix + verb + "Recon_Command", new ReconCommand { ReconID = reconID, CommandPayload = "Alg_Other" });
                server.Send(prefix + verb + "Recon_Command", new ReconCommand { ReconID = reconID, CommandPayload = "Alg_" + verb });

                WaitForStatus(eventID, reconID, "Alg_" + verb);
                // The 300 ms wait lets late replies to the first two commands arrive before Single
                // counts them.
                Thread.Sleep(300);
                Assert.Single(server.Received(eventID, ReconStatus.Parser), s => s.StatusType == "Alg_" + verb && s.ReconID == reconID);
                // Statuses for never-started with an empty StatusType are allowed; any other
                // fails.
                Assert.DoesNotContain(server.Received(eventID, ReconStatus.Parser), s => s.StatusType != "" && s.ReconID == "never-started");
            }

            // A stop reaches the engine while its doRecon runs: the run is held in its Alg_Start report.
            MPHRecon.ReconStatusCallback relay = prefix == "ReconServer_MPH_" ? (MPHRecon.ReconStatusCallback)MPHReconTaskHelper.Instance.OnMPHReconStatusChanged : TomoReconTaskHelper.Instance.OnTomoReconStatusChanged;
            // relay is the helper's own callback; the wrapper below calls it after its own
            // handling, and the finally block registers it again so later tests get the normal
            // status path.
            System.Action<MPHRecon.ReconStatusCallback> register = prefix == "ReconServer_MPH_"
                ? (System.Action<MPHRecon.ReconStatusCallback>)MPHReconTaskHelper.Instance.m_ReconCoreDictionary[reconID].registMessageCallback
                : TomoReconTaskHelper.Instance.m_ReconCoreDictionary[reconID].registMessageCallback;
            ManualResetEventSlim running = new ManualResetEventSlim(), release = new ManualResetEventSlim();
            // running is set before blocking, which tells the test that the start report was
            // reached; the 30 s cap stops a failed test from holding the engine thread
            // indefinitely.
            register(status =>
            {
                if (status.StatusType == "Alg_Start")
                {
                    running.Set();
                    release.Wait(30000);
                }
                relay(status);
            });
            try
            {
                server.Send(prefix + "StartRecon_Command", startParam);
                Assert.True(running.Wait(10000));
                server.Send(prefix + "StopRecon_Command", new ReconCommand { ReconID = reconID, CommandPayload = "Alg_Stop" });
                // Two Alg_Stop statuses for this ID are expected: one from the verb loop above and
                // one from this stop during the run.
                Assert.True(ServerFixture.WaitUntil(() => server.Received(prefix + "StopRecon_Event", ReconStatus.Parser).Count(s => s.StatusType == "Alg_Stop" && s.ReconID == reconID) == 2, 10000));
            }
            finally
            {
                // Release comes first so the blocked report can finish, and relay is restored even
                // when an assertion failed.
                release.Set();
                register(relay);
            }
        }
    
        [Theory]
        [InlineData("ReconServer_MPH_", "MPHRecon")]
        [InlineData("ReconServer_PH_", "TomoRecon")]
        public void AQueryTextGetsTheEngineAnswerButNoAcknowledgement(string prefix, string engineName)
        {
            // Counted first because earlier tests may have sent queries already; exactly one new
            // event must follow.
            int before = server.Received(prefix + "Query_ReconEngineInfo_Event").Count;
            // Raw ASCII text rather than a protobuf message; the engine's answer echoes it back in
            // QueryInfo.
            server.Send(prefix + "Query_ReconEngineInfo_Command", Encoding.ASCII.GetBytes("engine version?"));

            ReconEngineInfo info = server.WaitFor(prefix + "Query_ReconEngineInfo_Event", ReconEngineInfo.Parser, i => i.QueryInfo == "engine version?");
            Assert.Equal(engineName, info.EngineName);
            Thread.Sleep(300);
            // Exactly one more event means the answer is the only reply on this ID, with no
            // separate acknowledgement.
            Assert.Equal(before + 1, server.Received(prefix + "Query_ReconEngineInfo_Event").Count);
        }

        /// <summary>
        /// True while either helper still has an InitRecon command waiting for its re-init timer.
        /// </summary>
        private static bool ReinitPending()
        {
            return PrivateField<bool>(MPHReconTaskHelper.Instance, "m_IsMPHReconReceiveReInitCommand")
                || PrivateField<bool>(TomoReconTaskHelper.Instance, "m_IsTomoReconReceiveReInitCommand");
        }

        private int MPHInitCount()
        {
            // Counts MPH initialisations by a log line in the captured console output, which keeps
            // growing for the whole run.
            return Regex.Matches(server.ServerOutput, @"Get in InitMPHReconCalculate\(\)").Count;
        }

        [Fact]
        public void InitReconCommandsReinitialiseEachEngineOnceAtTheNextTickWhenNoTaskRuns()
        {
            // The re-init timers tick every 30 s and may tick late on a loaded machine; a re-init
            // that another test's InitRecon command left pending ends first.
            Assert.True(ServerFixture.WaitUntil(() => !ReinitPending(), 65000));
            // Empties the template's folder entry, so the re-init's write of the configured folder
            // path can be detected.
            System.IO.File.WriteAllText(ServerFixture.TemplatePath, "[MPHRecon]\nMPHConfigFolder = \n");
            int before = MPHInitCount();
            server.Send("ReconServer_MPH_InitRecon_Command", new msgDataServerRq { Token = "init" });
            server.Send("ReconServer_PH_InitRecon_Command", new msgDataServerRq { Token = "init" });

            // Waits up to 65 s because the timers tick every 30 s. After 2 s more, the MPH count
            // must have risen by exactly one, although two InitRecon commands were sent.
            Assert.True(ServerFixture.WaitUntil(() => MPHInitCount() > before && !ReinitPending(), 65000));
            Thread.Sleep(2000);
            Assert.Equal(before + 1, MPHInitCount());
            Assert.Contains("MPHConfigFolder = " + new NovelMedicalPlatformConfigNS.NovelMPHStandardizationHelper().GetMPHConfigPath(),
                System.IO.File.ReadAllLines(ServerFixture.TemplatePath));
        }

        [Fact]
        public void TomoStartRunsFBPAndOSEMUnderTheirOwnLimitsAndIgnoresOtherTypes()
        {
            // Only the OSEM manager is filled, so the OSEM start waits while FBP runs at once,
            // which shows the two types have separate limits.
            ManualResetEventSlim release = Occupy(PrivateField<TomoReconTaskManager>(TomoReconTaskHelper.Instance, "m_TomoReconTaskManager_OSEM"));
            server.Send("ReconServer_PH_StartRecon_Command", new TomoReconParam_Proto_Ex { ReconID = "tomo-osem", ReconType = "OSEM" });
            server.Send("ReconServer_PH_StartRecon_Command", new TomoReconParam_Proto_Ex { ReconID = "tomo-other", ReconType = "MLEM" });
            server.Send("ReconServer_PH_StartRecon_Command", new TomoReconParam_Proto_Ex { ReconID = "tomo-fbp", ReconType = "FBP" });

            server.WaitFor("ReconServer_PH_ReconResult_Event", ReconResult_Proto.Parser, r => r.ReconID == "tomo-fbp");
            WaitForStatus("ReconServer_PH_Complete_Event", "tomo-fbp", "Alg_Complete");
            // FBP finishing, plus 6 s more without an OSEM result, shows OSEM was held by its full
            // manager.
            Thread.Sleep(6000);
            Assert.DoesNotContain(server.Received("ReconServer_PH_ReconResult_Event", ReconResult_Proto.Parser), r => r.ReconID == "tomo-osem");

            release.Set();
            server.WaitFor("ReconServer_PH_ReconResult_Event", ReconResult_Proto.Parser, r => r.ReconID == "tomo-osem", 12000);
            // Checked after OSEM has finished: the MLEM start never gives a result.
            Assert.DoesNotContain(server.Received("ReconServer_PH_ReconResult_Event", ReconResult_Proto.Parser), r => r.ReconID == "tomo-other");
        }

        [Fact]
        public void EveryCommandIsAcknowledgedWithTheTokenOfItsPayload()
        {
            // Every command is sent with an msgDataServerRq payload; the acknowledgement comes on
            // the matching _Event ID with the same token.
            foreach (string command in ServerFixture.Commands)
            {
                server.Send(command + "_Command", new msgDataServerRq { Token = "ack-" + command });
            }
            foreach (string command in ServerFixture.Commands)
            {
                msgDataServerRsp reply = server.WaitFor(command + "_Event", msgDataServerRsp.Parser, r => r.Token == "ack-" + command);
                // The test expects Status false for every command sent with this payload.
                Assert.False(reply.Status);
            }
        }

        [Fact]
        public void AFailureInsideAHelperIsBroadcastAsAServerError()
        {
            // A short payload the protobuf parser rejects; each prefix's ServerError event must
            // carry the resulting exception text.
            byte[] truncated = { 0x0A, 0x05, 0x41 };
            server.Send("ReconServer_MPH_StartRecon_Command", truncated);
            server.Send("ReconServer_PH_StopRecon_Command", truncated);

            Assert.True(ServerFixture.WaitUntil(() => server.Received("ReconServer_MPH_ServerError_Event").Any(), 10000));
            Assert.True(ServerFixture.WaitUntil(() => server.Received("ReconServer_PH_ServerError_Event").Any(), 10000));
            // Only the first ServerError payload of each prefix is decoded as text and searched
            // for the exception name.
            Assert.Contains("InvalidProtocolBufferException", Encoding.Default.GetString(server.Received("ReconServer_MPH_ServerError_Event")[0]));
            Assert.Contains("InvalidProtocolBufferException", Encoding.Default.GetString(server.Received("ReconServer_PH_ServerError_Event")[0]));
        }

        [Fact]
        public void EngineStatusesMapToTheirEvents()
        {
            // Calls the status callbacks directly, so no engine runs; Alg_Unknown must not appear
            // on the Error event.
            foreach (string statusType in new[] { "Alg_Error", "Alg_Step", "Alg_Log", "Alg_Unknown" })
            {
                MPHReconTaskHelper.Instance.OnMPHReconStatusChanged(new ReconStatus { ReconID = "map-mph", StatusType = statusType });
                TomoReconTaskHelper.Instance.OnTomoReconStatusChanged(new ReconStatus { ReconID = "map-ph", StatusType = statusType });
            }
            foreach (string name in new[] { "Error", "ReconStep", "ReconLog" })
            {
                // Dropping Recon from the event name gives the status: Error for Alg_Error,
                // ReconStep for Alg_Step and ReconLog for Alg_Log.
                WaitForStatus("ReconServer_MPH_" + name + "_Event", "map-mph", "Alg_" + name.Replace("Recon", ""));
                WaitForStatus("ReconServer_PH_" + name + "_Event", "map-ph", "Alg_" + name.Replace("Recon", ""));
            }
            Thread.Sleep(300);
            Assert.DoesNotContain(server.Received("ReconServer_MPH_Error_Event", ReconStatus.Parser), s => s.StatusType == "Alg_Unknown");
        }
    }
}
