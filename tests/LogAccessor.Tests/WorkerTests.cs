using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace LogAccessor.Tests
{
    /// <summary>
    /// The SQL Server and pipe stand-ins and one worker on settings in a temporary folder.
    /// </summary>
    public sealed class WorkerFixture : IDisposable
    {
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "LogAccessorTests-" + Guid.NewGuid().ToString("N"));
        internal readonly ProgramProcess SqlServer, PipeServer, Worker;

        public WorkerFixture()
        {
            Directory.CreateDirectory(m_Folder);
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string ini = Path.Combine(m_Folder, "ofcserver.ini"), xml = Path.Combine(m_Folder, "LogAccessorCfg.xml");
            File.WriteAllText(ini, "[DBServer]\nServer=127.0.0.1," + port + "\nDatabase=LogDB\nUser=sa\nPWD=pw\nSQLAuthMode=5020\nPoolMinimum=1\nPoolMaximum=5\n");
            // The queue is renamed to testqueue, which Put uses as a folder under m_Folder.
            File.WriteAllText(xml, File.ReadAllText(Path.Combine(ProgramProcess.Folder, "LogAccessorCfg.xml")).Replace("name=\"logaccessor\"", "name=\"testqueue\""));

            SqlServer = new ProgramProcess("SqlServer.exe", "LogTables.sql " + port);
            SqlServer.WaitFor("listening");
            PipeServer = new ProgramProcess("PipeServer.exe", "");
            PipeServer.WaitFor("listening");
            Worker = new ProgramProcess("LogAccessor.exe", "/mqcfg \"" + xml + "\" /dbcfg \"" + ini + "\" /childproc", m_Folder);
            Worker.WaitFor("Info: Wait for the process shutdown event.");
        }

        /// <summary>
        /// Puts one message on the queue as the README says: written elsewhere, then moved in.
        /// </summary>
        internal void Put(params string[] fields)
        {
            string file = Path.Combine(m_Folder, Guid.NewGuid().ToString("N"));
            // Fields are joined by tabs and written as UTF-16, and the file is complete before the
            // move puts it in the queue.
            File.WriteAllBytes(file, Encoding.Unicode.GetBytes(String.Join("\t", fields)));
            File.Move(file, Path.Combine(m_Folder, "testqueue", Path.GetFileName(file)));
        }

        public void Dispose()
        {
            Worker.Dispose();
            PipeServer.Dispose();
            SqlServer.Dispose();
            Directory.Delete(m_Folder, true);
        }
    }

    public class WorkerTests : IClassFixture<WorkerFixture>
    {
        private const string Trigger = "OC_TRIGGER_OUTBREAK_CHECKING version 1: ";
        private readonly WorkerFixture m_Worker;

        public WorkerTests(WorkerFixture worker)
        {
            m_Worker = worker;
        }

        private static string[] VirusRows(string computer)
        {
            // Two rows of seven fields. The second row has an empty GUID, ActionResult and
            // LogTime, which are expected to land as NULL, 0 and NULL.
            return new[] { "a1b2c3d4-0000-0000-0000-000000000001", computer + "-1", "EICAR", "eicar.com", "1", "2", "2026-12-13 10:20:30",
                "", computer + "-2", "EICAR", "b.com", "", "3", "" };
        }

        /// <summary>
        /// Asserts the two rows of VirusRows and waits for their trigger, so that it can't fall into
        /// another test's output.
        /// </summary>
        private void AssertVirusRowsCopied(string computer, int sqlFrom, int pipeFrom)
        {
            // Waits for two lines naming this computer after sqlFrom, which must match the rows in
            // the order they were sent.
            var rows = m_Worker.SqlServer.WaitFor("ComputerName=" + computer + "-", sqlFrom, 2);
            Assert.Equal(new[] {
                "TBL_VIRUS_LOG: ClientGUID=a1b2c3d4-0000-0000-0000-000000000001, ComputerName=" + computer + "-1, VirusName=EICAR, FileName=eicar.com, ActionResult=1, ScanType=2, LogTime=2026-12-13 10:20:30",
                "TBL_VIRUS_LOG: ClientGUID=NULL, ComputerName=" + computer + "-2, VirusName=EICAR, FileName=b.com, ActionResult=0, ScanType=3, LogTime=NULL" }, rows);
            // Virus rows give "1, 0" here, while the spyware test expects "0, 1".
            Assert.Equal(Trigger + "1, 0", m_Worker.PipeServer.WaitFor(Trigger, pipeFrom)[0]);
        }

        [Fact]
        public void VirusRowsAreCopiedWithTheirTypesAndTriggerTheCheck()
        {
            // Counts are taken before Put so that every WaitFor skips output from earlier tests.
            int sqlFrom = m_Worker.SqlServer.LineCount, pipeFrom = m_Worker.PipeServer.LineCount, workerFrom = m_Worker.Worker.LineCount;
            var message = new[] { "BCT_TABLE", "TBL_VIRUS_LOG", "1", "7" };
            m_Worker.Put(message.Concat(VirusRows("V1")).ToArray());
            AssertVirusRowsCopied("V1", sqlFrom, pipeFrom);
            m_Worker.Worker.WaitFor("2 records of table [TBL_VIRUS_LOG] were copied", workerFrom);
        }

        [Fact]
        public void Protocol3ColumnNamesAreSkipped()
        {
            int sqlFrom = m_Worker.SqlServer.LineCount, pipeFrom = m_Worker.PipeServer.LineCount;
            // Protocol 3 puts the seven column names after the count, and the rows must land just
            // as they do with protocol 1.
            var message = new[] { "BCT_TABLE", "TBL_VIRUS_LOG", "3", "7", "ClientGUID", "ComputerName", "VirusName", "FileName", "ActionResult", "ScanType", "LogTime" };
            m_Worker.Put(message.Concat(VirusRows("V3")).ToArray());
            AssertVirusRowsCopied("V3", sqlFrom, pipeFrom);
        }

        [Fact]
        public void TableOutsideTheSchemaLandsNothingAndTheNextMessageIsCopied()
        {
            int sqlFrom = m_Worker.SqlServer.LineCount;
            m_Worker.Put("BCT_TABLE", "TBL_NO_SUCH_LOG", "1", "2", "x", "NOTABLE");
            m_Worker.Worker.WaitFor("Err: An SQL exception occurred at DoBulkCopy()");
            m_Worker.Put("BCT_TABLE", "TBL_CFW_LOG", "1", "6", "", "CFW-1", "127.0.0.1", "80", "1", "2026-1-2 3:4:5");
            // The short time 2026-1-2 3:4:5 comes back padded, and the empty GUID comes back as
            // NULL.
            Assert.Equal("TBL_CFW_LOG: ClientGUID=NULL, ComputerName=CFW-1, RemoteAddress=127.0.0.1, RemotePort=80, Direction=1, LogTime=2026-01-02 03:04:05",
                m_Worker.SqlServer.WaitFor("CFW-1", sqlFrom)[0]);
            // Nothing from the failed message reached the database.
            Assert.DoesNotContain(m_Worker.SqlServer.LinesFrom(sqlFrom), line => line.Contains("NOTABLE"));
        }

        [Fact]
        public void SpywareRowsTriggerTheCheckAndOtherTablesDoNot()
        {
            int pipeFrom = m_Worker.PipeServer.LineCount;
            m_Worker.Put("BCT_TABLE", "TBL_DLP_LOG", "1", "5", "", "DLP-1", "rule", "2", "");
            // Waiting for the DLP copy first means any trigger it sent is already in the pipe
            // output.
            m_Worker.Worker.WaitFor("1 records of table [TBL_DLP_LOG] were copied");
            m_Worker.Put("BCT_TABLE", "TBL_SPYWARE_LOG", "1", "6", "", "SPY-1", "Spy", "5", "1", "");
            m_Worker.SqlServer.WaitFor("SPY-1");
            Assert.Equal(Trigger + "0, 1", m_Worker.PipeServer.WaitFor(Trigger, pipeFrom)[0]);
            // Once the worker logs the end of the spyware trigger, a single pipe line since
            // pipeFrom shows that the DLP rows sent none.
            m_Worker.Worker.WaitFor("trigger Spyware Outbreak Check <<");
            Assert.Single(m_Worker.PipeServer.LinesFrom(pipeFrom));
        }
    }
}
