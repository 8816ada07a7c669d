using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Microsoft.Win32;

using Xunit;

namespace IntMobileScheduler.Tests
{
    /// <summary>
    /// The service started as a user starts it, against the SQL Server stand-in.
    /// </summary>
    public class ServiceJobTests : IDisposable
    {
        // Every action about each second; archiving is in days.
        const string FastIntervals = "0.02;0.02;0.02;0.02;0.00002;0.02;0.02";

        /// <summary>
        /// The six actions expected on the mobile database; Procedures adds
        /// CentralEnviromentGeneration, which is expected on the central one.
        /// </summary>
        static readonly string[] MobileProcedures = { "ImportDoBazyMobilnej", "ExportZBazyMobilnej", "ImportDanychDoCentralnejBazyZTabelTymczasowych",
                                                      "Archiwizacja", "GenerujRaporty", "PrzydzielenieTowarówDoPrzedstawicieli" };

        readonly List<ChildProcess> _processes = new List<ChildProcess>();

        public ServiceJobTests()
        {
            Sandbox.Reset();
        }

        public void Dispose()
        {
            _processes.ForEach(process => process.Dispose());
        }

        ChildProcess Keep(ChildProcess process)
        {
            _processes.Add(process);
            return process;
        }

        ChildProcess StartConsole()
        {
            // "/interactive" runs the service as a console program; the prompt line shows that it
            // has started.
            ChildProcess service = Keep(new ChildProcess("mono", "IntMobileScheduler.exe /interactive"));
            Assert.True(service.WaitForLine(line => line == "Press enter to stop.", 30), "The service did not start.");
            return service;
        }

        static void StopConsole(ChildProcess service)
        {
            service.PressEnter();
            Assert.True(service.WaitForExit(30), "The service did not stop.");
        }

        static IEnumerable<string> Procedures(string centralBase, string mobileBase)
        {
            return MobileProcedures.Select(procedure => mobileBase + " exec [dbo].[" + procedure + "]")
                                   .Concat(new[] { centralBase + " exec [dbo].[CentralEnviromentGeneration]" });
        }

        [Fact]
        public void ConsoleStartRunsEveryActionOfEveryPairOnItsDatabase()
        {
            int port = Sandbox.FreePort();
            ChildProcess standIn = Keep(Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA,CentralB,MobileB"));
            Sandbox.WritePair("pair1", port, "CentralA", "MobileA", FastIntervals);
            Sandbox.WritePair("pair2", port, "CentralB", "MobileB", FastIntervals);

            ChildProcess service = StartConsole();
            string[] expected = Procedures("CentralA", "MobileA").Concat(Procedures("CentralB", "MobileB")).ToArray();
            // EndsWith ignores the time field, so any run of a procedure counts; on failure the
            // message lists the procedures still missing.
            Assert.True(Sandbox.WaitFor(() => expected.All(procedure => standIn.Lines.Any(line => line.EndsWith(procedure))), 20),
                        "Missing: " + string.Join(", ", expected.Where(procedure => !standIn.Lines.Any(line => line.EndsWith(procedure)))));
            StopConsole(service);

            // Lines are "time database text"; on each database every procedure follows its own
            // "set dateformat ymd".
            foreach (IGrouping<string, string[]> database in standIn.Lines.Skip(1).Select(line => line.Split(new[] { ' ' }, 3)).GroupBy(parts => parts[1]))
            {
                int sets = 0;
                int procedures = 0;
                foreach (string[] parts in database)
                {
                    // At each procedure, the number of procedures so far, this one included, must
                    // not exceed the number of "set dateformat ymd" batches seen before it on the
                    // same database.
                    if (parts[2] == "set dateformat ymd") sets++;
                    else Assert.True(++procedures <= sets, "A procedure without set dateformat ymd on " + database.Key);
                }
            }
            // The text "Start" is matched anywhere in the joined log, so any entry that contains
            // it passes.
            Assert.Contains("Start", Sandbox.EventLogText());
        }

        [Fact]
        public void PairsThatCannotRunAreLeftOutWhileTheOtherRuns()
        {
            int port = Sandbox.FreePort();
            ChildProcess standIn = Keep(Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA"));
            int otherPort = Sandbox.FreePort();
            Keep(Sandbox.StartStandIn(otherPort, "OtherPassword", "CentralP,MobileP"));
            Sandbox.WritePair("good", port, "CentralA", "MobileA", FastIntervals);
            // Six intervals instead of seven.
            Sandbox.WritePair("sixintervals", port, "CentralA", "MobileS", "1;1;1;1;1;1");
            Sandbox.WritePair("nodatabase", port, "CentralA", "MobileX", FastIntervals);
            Sandbox.WritePair("wrongpassword", otherPort, "CentralP", "MobileP", FastIntervals);

            ChildProcess service = StartConsole();
            // The log is read only once, right after the prompt, so these checks expect the
            // service to log every pair's outcome before it prints the prompt.
            string log = Sandbox.EventLogText();
            string server = "Server - localhost," + port;
            Assert.Contains("No timing settings for process: " + server + ", Central database - CentralA, Mobile database - MobileS", log);
            Assert.Contains("No connection to mobile database. Details: " + server + ", Central database - CentralA, Mobile database - MobileX", log);
            Assert.Contains("No connection to central database. Details: Server - localhost," + otherPort + ", Central database - CentralP", log);
            Assert.Contains("Starting integration process. Details: " + server + ", Central database - CentralA, Mobile database - MobileA", log);
            Assert.True(standIn.WaitForLine(line => line.EndsWith("MobileA exec [dbo].[ImportDoBazyMobilnej]"), 20));
            StopConsole(service);

            // The client retries a missing database once after 10 seconds; one such pair is enough.
            Registry.LocalMachine.DeleteSubKeyTree(Sandbox.RootKey + "\\DBList\\good");
            // With good and nodatabase removed, only the six-interval pair and the wrong-password
            // pair remain, and neither of them can run.
            Registry.LocalMachine.DeleteSubKeyTree(Sandbox.RootKey + "\\DBList\\nodatabase");
            service = StartConsole();
            Assert.Contains("No defined integration process. Service stopped!", Sandbox.EventLogText());
            StopConsole(service);
        }

        [Fact]
        public void StopWaitsForABusyActionAndThenStops()
        {
            int port = Sandbox.FreePort();
            ChildProcess standIn = Keep(Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA", 2));
            // Only one action runs, every 6 seconds, so it is idle again at the second pass of the
            // stop, 5 seconds after the first.
            Sandbox.WritePair("pair1", port, "CentralA", "MobileA", "60;60;60;0.1;60;60;60");

            ChildProcess service = StartConsole();
            // " exec " with the spaces matches only the procedure batches, not "set dateformat
            // ymd".
            Assert.True(standIn.WaitForLine(line => line.Contains(" exec "), 20));
            StopConsole(service);

            string log = Sandbox.EventLogText();
            Assert.Contains("Integration process is stopping.", log);
            Assert.Contains("Integration process stopped.", log);
            Assert.DoesNotContain("Ostrzeżenie podczas próby zamknięcia usługi", log);
        }

        [Fact]
        public void ActionWhoseServerWentAwayIsLoggedAndRunsAgainOnceItIsBack()
        {
            int port = Sandbox.FreePort();
            ChildProcess standIn = Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA");
            Sandbox.WritePair("pair1", port, "CentralA", "MobileA", "60;60;0.02;60;60;60;60");
            ChildProcess service = StartConsole();
            Assert.True(standIn.WaitForLine(line => line.EndsWith("exec [dbo].[ExportZBazyMobilnej]"), 20));

            standIn.Dispose();
            Assert.True(Sandbox.WaitFor(() => Sandbox.EventLogText().Contains("Error during integration process execution."), 20));

            standIn = Keep(Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA"));
            Assert.True(standIn.WaitForLine(line => line.EndsWith("exec [dbo].[ExportZBazyMobilnej]"), 20));
            StopConsole(service);
        }

        [Fact]
        public void ServiceUnderMonoServiceRunsTheActionsAndStopsOnSigterm()
        {
            int port = Sandbox.FreePort();
            ChildProcess standIn = Keep(Sandbox.StartStandIn(port, Sandbox.Password, "CentralA,MobileA"));
            Sandbox.WritePair("pair1", port, "CentralA", "MobileA", FastIntervals);

            string lockFile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lock");
            // "--no-daemon" keeps mono-service in the foreground, so the test can signal it and
            // wait for it to exit; the lock file is new for each test.
            ChildProcess service = Keep(new ChildProcess("mono-service", "--no-daemon -l:" + lockFile + " IntMobileScheduler.exe"));
            Assert.True(standIn.WaitForLine(line => line.EndsWith("MobileA exec [dbo].[GenerujRaporty]"), 30));

            // The service is stopped by SIGTERM, and the log must then show that the stop
            // finished.
            Process.Start("kill", "-TERM " + service.Id).WaitForExit();
            Assert.True(service.WaitForExit(30), "The service did not stop.");
            Assert.Contains("Integration process stopped.", Sandbox.EventLogText());
        }
    }
}
