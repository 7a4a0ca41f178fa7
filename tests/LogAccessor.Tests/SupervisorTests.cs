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
    }
}
