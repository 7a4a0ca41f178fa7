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
            using (ProgramProcess supervisor = new ProgramProcess("LogAccessor.exe", "/mqcfg missing.xml /dbcfg ofcserver.ini /numproc 1"))
            {
                supervisor.WaitFor("Recreated child process...");
                Assert.Contains("/childproc /childstopevent", supervisor.WaitFor("Create Child Process command")[0]);
            }
        }

        /// <summary>
        /// The user and system time that a process has taken, in clock ticks (a hundredth of a second).
        /// </summary>
        private static long CpuTicks(int pid)
        {
            string[] stat = File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Split(' ');
            return long.Parse(stat[12]) + long.Parse(stat[13]);
        }

        [Fact]
        public void WorkerThatEndsWithZeroIsNotStartedAgainNorWaitedOn()
        {
            // a database that closes every connection: the worker ends at InitDB with code 0
            TcpListener database = new TcpListener(IPAddress.Loopback, 0);
            database.Start();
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
            File.WriteAllText(ini, "[DBServer]\nServer=127.0.0.1," + ((IPEndPoint)database.LocalEndpoint).Port + "\n");
            try
            {
                using (ProgramProcess supervisor = new ProgramProcess("LogAccessor.exe", "/mqcfg LogAccessorCfg.xml /dbcfg \"" + ini + "\" /numproc 1"))
                {
                    string command = supervisor.WaitFor("Create Child Process command")[0];
                    supervisor.WaitFor("Main <<");
                    int pid = int.Parse(command.Substring(command.LastIndexOf(' ') + 1));
                    long before = CpuTicks(pid);
                    Thread.Sleep(2000);
                    Assert.True(CpuTicks(pid) - before < 50, "the supervisor spins");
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
