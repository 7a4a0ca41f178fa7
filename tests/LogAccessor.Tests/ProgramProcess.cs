using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// the tests start processes; started from parallel tests, Mono's Process.Start can mix up their pipes
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LogAccessor.Tests
{
    /// <summary>
    /// One of the built programs run with mono from the test's folder, its output collected by line.
    /// </summary>
    internal sealed class ProgramProcess : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process m_Process;
        private readonly List<string> m_Lines = new List<string>();

        public ProgramProcess(string exe, string arguments, string msmqRoot = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(Folder, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Folder
            };
            if (msmqRoot != null)
            {
                info.EnvironmentVariables["MSMQ_ROOT"] = msmqRoot;
            }
            m_Process = Process.Start(info);
            m_Process.OutputDataReceived += (sender, e) =>
            {
                lock (m_Lines)
                {
                    if (e.Data != null)
                    {
                        m_Lines.Add(e.Data);
                        Monitor.PulseAll(m_Lines);
                    }
                }
            };
            m_Process.BeginOutputReadLine();
        }

        public int LineCount
        {
            get { lock (m_Lines) { return m_Lines.Count; } }
        }

        /// <summary>
        /// The user and system time that the process has taken, in clock ticks (a hundredth of a second).
        /// </summary>
        public long CpuTicks
        {
            get
            {
                string[] stat = StatFields("/proc/" + m_Process.Id);
                return long.Parse(stat[11]) + long.Parse(stat[12]);
            }
        }

        public List<string> LinesFrom(int from)
        {
            lock (m_Lines)
            {
                return m_Lines.Skip(from).ToList();
            }
        }

        /// <summary>
        /// Waits until count lines from line number from contain text, and returns those lines.
        /// </summary>
        public List<string> WaitFor(string text, int from = 0, int count = 1)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            lock (m_Lines)
            {
                while (true)
                {
                    List<string> found = m_Lines.Skip(from).Where(line => line.Contains(text)).ToList();
                    if (found.Count >= count)
                    {
                        return found;
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("No \"" + text + "\" in:\n" + String.Join("\n", m_Lines));
                    }
                    Monitor.Wait(m_Lines, left);
                }
            }
        }

        /// <summary>
        /// Ends the process and every process that it started.
        /// </summary>
        public void Dispose()
        {
            KillTree(m_Process.Id);
        }

        private static void KillTree(int pid)
        {
            // the children are found first and ended after their parent, so a supervisor can't start them again
            var children = new List<int>();
            foreach (string dir in Directory.GetDirectories("/proc").Where(dir => Path.GetFileName(dir).All(Char.IsDigit)))
            {
                try
                {
                    if (int.Parse(StatFields(dir)[1]) == pid)
                    {
                        children.Add(int.Parse(Path.GetFileName(dir)));
                    }
                }
                catch (IOException)
                {
                    // a process that has ended
                }
            }
            try
            {
                Process.GetProcessById(pid).Kill();
            }
            catch (Exception)
            {
                // ended already
            }
            children.ForEach(KillTree);
        }

        /// <summary>
        /// The fields of a /proc/[pid]/stat file after the command name: state, ppid, ...
        /// </summary>
        private static string[] StatFields(string dir)
        {
            string stat = File.ReadAllText(Path.Combine(dir, "stat"));
            return stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
        }
    }
}
