/*
 * Opens a write-only named pipe to a server on this machine and sends each byte array whole,
 * flushing after every write. Connect must succeed before WriteBytes is used, and Close disposes
 * the stream, so the object cannot be reconnected.
 */
using System;
using System.IO.Pipes;
using libLogClient4Net;

namespace libUtilCommon
{
    /// <summary>
    /// Client end of a named pipe on this machine, written to as a byte stream.
    /// </summary>
    public class COfcPipeClient
    {
        private readonly NamedPipeClientStream m_Pipe;

        public COfcPipeClient(string strPipeName)
        {
            m_Pipe = new NamedPipeClientStream(".", strPipeName, PipeDirection.Out);
        }

        /// <summary>
        /// A timeout or any other exception is logged at the error level and turns into false
        /// instead of being thrown.
        /// </summary>
        public bool Connect(int nTimeoutMs)
        {
            try
            {
                m_Pipe.Connect(nTimeoutMs);
                return true;
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(OfcDbg.MODE_DBGERR, "-PIPE-", "connect error:{0}", ex.Message);
                return false;
            }
        }

        public void WriteBytes(byte[] buffer)
        {
            m_Pipe.Write(buffer, 0, buffer.Length);
            m_Pipe.Flush();
        }

        public void Close()
        {
            m_Pipe.Dispose();
        }
    }
}
