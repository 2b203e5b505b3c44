/*
 * Checks, against output captured by a shared server fixture, that startup registered the node on
 * the bus, subscribed exactly 12 commands, wrote the config folder into the template file, set up
 * the share directory and set engine task limits.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NovelBase.NovelNetConnector;
using NovelMedicalPlatformConfigNS;
using Xunit;

namespace NovelReconManagerBus.Tests
{
    /// <summary>
    /// xUnit shares one fixture instance across the "Server" collection, so these assertions
    /// inspect a single startup run.
    /// </summary>
    [Collection("Server")]
    public class StartTests
    {
        private readonly ServerFixture server;

        public StartTests(ServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void MainRegistersTheNodeWithItsTwelveCommandsAndInitialisesTheEngines()
        {
            Assert.Contains("NovelReconServer registered", server.BusOutput);
            // The group captures the rest of that line, since "." stops at a newline.
            Match subscription = Regex.Match(server.BusOutput, "NovelReconServer subscribed to 12: (.*)");
            Assert.True(subscription.Success, server.BusOutput);
            // Trimming strips the spaces after commas so exact names match.
            string[] commands = subscription.Groups[1].Value.Split(',').Select(s => s.Trim()).ToArray();
            foreach (string command in ServerFixture.Commands)
            {
                Assert.Contains(command + "_Command", commands);
            }

            // Only an exact whole line in the template file satisfies this.
            Assert.Contains("MPHConfigFolder = " + new NovelMPHStandardizationHelper().GetMPHConfigPath(), File.ReadAllLines(ServerFixture.TemplatePath));
            Assert.DoesNotContain("InitMPHReconCalculate() catch", server.ServerOutput);
            Assert.True(Directory.Exists(NetworkConnection.GetServerPath()));
            // The share folder must resolve to "share" beside the working directory's parent.
            Assert.Equal(Path.GetFullPath(Path.Combine("..", "share")), NetworkConnection.GetServerPath());
            Assert.Equal(1, MPHReconTaskHelper.Instance.MaxTaskNum);
            Assert.Equal(10, TomoReconTaskHelper.Instance.MaxTaskNum_FBP);
            Assert.Equal(4, TomoReconTaskHelper.Instance.MaxTaskNum_OSEM);
        }
    }
}
