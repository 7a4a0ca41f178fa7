/*
 * Runs LogAccessor.exe as a supervisor of one worker and checks, from its output and its CPU use,
 * when it starts that worker again. A worker that fails must be recreated with the child-process
 * switches, while one that ends with code 0 must be left alone without the supervisor
 * busy-waiting.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace LogAccessor.Tests
{
    public class SupervisorTests
    {
        [Fact]
        public void WorkerThatFailsIsStartedAgain()
        {
            // The settings file missing.xml is what the worker is expected to fail on.
            using (ProgramProcess supervisor = new ProgramProcess("LogAccessor.exe", "/mqcfg missing.xml /dbcfg ofcserver.ini /numproc 1"))
            {
                supervisor.WaitFor("Recreated child process...");
                // The logged command for the new worker must carry /childproc /childstopevent.
                Assert.Contains("/childproc /childstopevent", supervisor.WaitFor("Create Child Process command")[0]);
            }
        }

        [Fact]
        public void WorkerThatEndsWithZeroIsNotStartedAgainNorWaitedOn()
        {
            // a database that closes every connection: the worker ends at InitDB with code 0
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
            // Accepts and at once closes each connection; database.Stop in the finally block makes
            // AcceptSocket throw, which ends the loop.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        database.AcceptSocket().Close();
                    }
                }
                catch (Exception)
                {
                    // stopped
                }
            }) { IsBackground = true }.Start();
            string ini = Path.GetTempFileName();
            // Port 0 let the system pick a free port, which is read back from LocalEndpoint.
            File.WriteAllText(ini, "[DBServer]\nServer=127.0.0.1," + ((IPEndPoint)database.LocalEndpoint).Port + "\n");
            try
            {
                using (ProgramProcess supervisor = new ProgramProcess("LogAccessor.exe", "/mqcfg LogAccessorCfg.xml /dbcfg \"" + ini + "\" /numproc 1"))
                {
                    supervisor.WaitFor("Main <<");
                    // After "Main <<" the supervisor may use fewer than 50 CPU ticks in two
                    // seconds, or it counts as looping.
                    long before = supervisor.CpuTicks;
                    Thread.Sleep(2000);
                    Assert.True(supervisor.CpuTicks - before < 50, "the supervisor spins");
                    Assert.DoesNotContain(supervisor.LinesFrom(0), line => line.Contains("Recreated"));
                }
            }
            finally
            {
                database.Stop();
                File.Delete(ini);
            }
        }
    }
}
