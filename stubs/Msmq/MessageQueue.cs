// Stand-in for the Windows message queue service (MSMQ) behind System.Messaging, with only the
// members LogAccessor calls. A queue is a folder of files under the folder that the environment
// variable MSMQ_ROOT names (default: LogAccessorQueues in the temp folder); the folder is named
// after the queue path's last part. Each file there is one message whose bytes are the body.
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.Messaging
{
    public enum QueueAccessMode
    {
        Receive
    }

    public delegate void ReceiveCompletedEventHandler(object sender, ReceiveCompletedEventArgs e);

    public class ReceiveCompletedEventArgs : EventArgs
    {
        internal ReceiveCompletedEventArgs(IAsyncResult asyncResult)
        {
            AsyncResult = asyncResult;
        }

        public IAsyncResult AsyncResult { get; private set; }
    }

    public class MessageQueueException : Exception
    {
        public MessageQueueException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class XmlMessageFormatter
    {
        public XmlMessageFormatter(Type[] targetTypes)
        {
        }
    }

    public class Message
    {
        internal Message(byte[] body)
        {
            BodyStream = new MemoryStream(body);
        }

        public Stream BodyStream { get; private set; }
    }

    public class MessageQueue
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
        private readonly string m_Folder;
        private readonly string m_ClaimFolder;
        private volatile bool m_Closed;

        public MessageQueue(string path, QueueAccessMode accessMode)
        {
            string root = Environment.GetEnvironmentVariable("MSMQ_ROOT");
            if (String.IsNullOrEmpty(root))
            {
                root = Path.Combine(Path.GetTempPath(), "LogAccessorQueues");
            }
            m_Folder = Path.Combine(root, path.Substring(path.LastIndexOf('\\') + 1));
            m_ClaimFolder = Path.Combine(m_Folder, "claimed");
            Directory.CreateDirectory(m_ClaimFolder);
        }

        public XmlMessageFormatter Formatter { get; set; }

        public event ReceiveCompletedEventHandler ReceiveCompleted;

        /// <summary>
        /// Waits in the background for the oldest message and raises ReceiveCompleted with it.
        /// </summary>
        public IAsyncResult BeginReceive()
        {
            ReceiveResult result = new ReceiveResult();
            Thread thread = new Thread(() =>
            {
                while (!m_Closed)
                {
                    if (TryClaimOldest(result))
                    {
                        result.Done.Set();
                        ReceiveCompleted?.Invoke(this, new ReceiveCompletedEventArgs(result));
                        return;
                    }
                    Thread.Sleep(PollInterval);
                }
            });
            thread.IsBackground = true;
            thread.Start();
            return result;
        }

        public Message EndReceive(IAsyncResult asyncResult)
        {
            ReceiveResult result = (ReceiveResult)asyncResult;
            result.Done.WaitOne();
            if (result.Error != null)
            {
                throw result.Error;
            }
            return new Message(result.Body);
        }

        public void Close()
        {
            m_Closed = true;
        }

        /// <summary>
        /// Claims the oldest file by renaming it, so that no other receiver gets it; false when none.
        /// </summary>
        private bool TryClaimOldest(ReceiveResult result)
        {
            var files = new DirectoryInfo(m_Folder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name);
            foreach (FileInfo file in files)
            {
                string claimed = Path.Combine(m_ClaimFolder, Guid.NewGuid().ToString("N"));
                if (rename(file.FullName, claimed) != 0)
                {
                    continue; // another receiver took it first
                }
                try
                {
                    result.Body = File.ReadAllBytes(claimed);
                    File.Delete(claimed);
                }
                catch (IOException ex)
                {
                    result.Error = new MessageQueueException("Cannot read message " + file.Name, ex);
                }
                return true;
            }
            return false;
        }

        // File.Move links and unlinks under Mono, so two receivers could both claim one file
        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string oldPath, string newPath);

        private class ReceiveResult : IAsyncResult
        {
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
            public byte[] Body;
            public MessageQueueException Error;

            public object AsyncState { get { return null; } }
            public WaitHandle AsyncWaitHandle { get { return Done; } }
            public bool CompletedSynchronously { get { return false; } }
            public bool IsCompleted { get { return Done.WaitOne(0); } }
        }
    }
}
