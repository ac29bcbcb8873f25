using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GlaxisStub;
using Xunit;

namespace DorlaVex.Tests
{
    // One class, so the tests run one after another: they share the stand-in's port.
    public class DorlaVexTests
    {
        private readonly string data;
        private readonly string work;

        public DorlaVexTests()
        {
            // A new unique temporary folder per test keeps runs apart; data is only a path here
            // and is not created.
            string root = Directory.CreateTempSubdirectory("dorlavex-").FullName;
            data = Path.Combine(root, "glaxis");
            work = Directory.CreateDirectory(Path.Combine(root, "work")).FullName;
            Directory.CreateDirectory(Path.Combine(work, "outbound"));
            File.WriteAllText(Path.Combine(work, "outbound", "a.xml"), "<a>1</a>");
            File.WriteAllText(Path.Combine(work, "outbound", "b.xml"), "<b>22</b>");
            // The tests expect c.txt to stay in outbound, so only .xml files count as outgoing.
            File.WriteAllText(Path.Combine(work, "outbound", "c.txt"), "not sent");
        }

        // Starts the stand-in with these accounts, runs the built DorlaVex.dll in the work folder
        // as its users do, stops the stand-in and returns log/DorlaVex.log.
        private string Run(Dictionary<string, string> accounts, params string[] args)
        {
            GlaxisServer server = new GlaxisServer(data, accounts);
            server.Start();
            try
            {
                ProcessStartInfo start = new ProcessStartInfo("dotnet") { WorkingDirectory = work };
                start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DorlaVex.dll"));
                foreach (string arg in args) start.ArgumentList.Add(arg);
                using (Process program = Process.Start(start))
                {
                    // On timeout the assert fails, but finally still stops the server; the exit
                    // code is never checked.
                    Assert.True(program.WaitForExit(60000), "DorlaVex did not end");
                }
            }
            finally
            {
                server.Stop();
            }
            // If the program wrote no log, ReadAllText throws and the test fails.
            return File.ReadAllText(Path.Combine(work, "log", "DorlaVex.log"));
        }

        private static Dictionary<string, string> AppConfigAccounts()
        {
            // The tests treat 1001 as the default account and 9001 as the account used with
            // TestMode=true.
            return new Dictionary<string, string> { { "1001", "prodsecret" }, { "9001", "testsecret" } };
        }

        private string[] Received(string parentPID)
        {
            string folder = Path.Combine(data, parentPID, "received");
            // A missing received folder gives an empty array, so Assert.Empty holds when nothing
            // was stored.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).Select(File.ReadAllText).OrderBy(s => s).ToArray() : new string[0];
        }

        private string[] Names(string folder)
        {
            // GetFiles throws on a missing folder, so Names("archive") also requires the program
            // to have created archive.
            return Directory.GetFiles(Path.Combine(work, folder)).Select(Path.GetFileName).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void ExchangeInProductionMode()
        {
            Directory.CreateDirectory(Path.Combine(data, "1001", "outbox"));
            File.WriteAllText(Path.Combine(data, "1001", "outbox", "order.xml"), "<order id=\"7\"/>");

            string log = Run(AppConfigAccounts());

            // Single() also checks that exactly one file arrived in inbound.
            Assert.Equal("<order id=\"7\"/>", File.ReadAllText(Directory.GetFiles(Path.Combine(work, "inbound")).Single()));
            Assert.Equal(new[] { "<a>1</a>", "<b>22</b>" }, Received("1001"));
            Assert.Equal(new[] { "a.xml", "b.xml" }, Names("archive"));
            Assert.Equal(new[] { "c.txt" }, Names("outbound"));
            Assert.Contains("<receipt>", log);
            Assert.DoesNotContain("prodsecret", log);
        }

        [Fact]
        public void TestModeFromTheCommandLineUsesTheTestAccount()
        {
            // Both outbound XML files must reach account 9001 and none may reach 1001.
            Run(AppConfigAccounts(), "TestMode=true");

            Assert.Equal(2, Received("9001").Length);
            Assert.Empty(Received("1001"));
        }

        [Fact]
        public void CredentialsFromTheCommandLine()
        {
            Dictionary<string, string> accounts = AppConfigAccounts();
            // 1002 is missing from the default table, so only the command-line PID and Password
            // can reach it; the quotes around 1002 reach the program as they are and must be
            // removed there.
            accounts.Add("1002", "secret1002");

            Run(accounts, "PID=\"1002\"", "Password=secret1002");

            Assert.Equal(2, Received("1002").Length);
        }

        [Fact]
        public void RepeatedArgumentIsRefused()
        {
            string log = Run(AppConfigAccounts(), "Password=a", "Password=b");

            Assert.Contains("Invalid usage", log);
            Assert.False(Directory.Exists(data));
            Assert.Equal(new[] { "a.xml", "b.xml", "c.txt" }, Names("outbound"));
        }

        [Fact]
        public void FailedSendKeepsTheFilesInOutbound()
        {
            Directory.CreateDirectory(Path.Combine(data, "1001"));
            File.WriteAllText(Path.Combine(data, "1001", "received"), "a file where the stand-in stores sent files");

            string log = Run(AppConfigAccounts());

            Assert.Contains("(500) Internal Server Error", log);
            Assert.Equal(new[] { "a.xml", "b.xml", "c.txt" }, Names("outbound"));
            Assert.Empty(Names("archive"));
        }

        [Fact]
        public void RefusedReceiveSendsAndArchivesNothing()
        {
            // The password the program sends no longer matches, so every call gets 401.
            string log = Run(new Dictionary<string, string> { { "1001", "another" } });

            Assert.Contains("(401) Unauthorized", log);
            Assert.Empty(Received("1001"));
            Assert.Equal(new[] { "a.xml", "b.xml", "c.txt" }, Names("outbound"));
            Assert.Empty(Names("archive"));
        }
    }
}
