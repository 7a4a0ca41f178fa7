using System.IO;

namespace libUtilCommon
{
    /// <summary>
    /// Builds one pipe message: the message name, its version, then each value put, in order.
    /// </summary>
    public class CMsgSerializer
    {
        private readonly MemoryStream m_Buffer = new MemoryStream();
        private readonly BinaryWriter m_Writer;

        public CMsgSerializer(string strName, int nVersion)
        {
            m_Writer = new BinaryWriter(m_Buffer);
            m_Writer.Write(strName);
            m_Writer.Write(nVersion);
        }

        public void Put(int nValue)
        {
            m_Writer.Write(nValue);
        }

        public byte[] SerializeToBuffer()
        {
            m_Writer.Flush();
            return m_Buffer.ToArray();
        }
    }
}
