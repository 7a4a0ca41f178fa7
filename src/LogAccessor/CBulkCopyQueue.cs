/*
 * Plain data holder for one queue's host, format, name, label, path and worker-thread count.
 */
namespace LogAccessor
{
    public class CBulkCopyQueue
    {
        public string strHost;
        public string strFormat;
        public string strName;
        public string strLabel;
        public string strPath;
        public int nNumberOfWorker;        
    }
}
