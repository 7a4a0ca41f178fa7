/*
 * Runs in one of two roles chosen by command-line switches: a supervisor that starts and watches
 * copies of itself, or a child that moves log records from a message queue into SQL Server tables.
 * The supervisor passes its own arguments plus /childproc and /childstopevent with its process ID
 * to each child. It then waits on a named stop event and on the child process handles, restarting
 * children that exit with a nonzero code. A child runs Run, which reads queue settings from XML
 * and database settings from an INI file and caches table schemas. It then arms one asynchronous
 * receive per worker queue and blocks on the stop event. Each received message flows through
 * mq_ReceiveCompleted to DoBulkCopy, LogDataBinding and BindData, which build rows shaped like the
 * cached schema and bulk copy them. The callbacks read m_DBInfo and m_logTableSchemas, so InitDB
 * and RetrieveLogTableSchema must finish before any BeginReceive.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Messaging;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32.SafeHandles;

using libUtilCommon;
using libLogClient4Net;
using System.Collections.Generic;
using System.Xml.XPath;
using AlmeZo.OfficeScan.Utilities.WebUtilities;

namespace LogAccessor
{
    /// <summary>
    /// One instance exists only in a child process, created by Main after argument parsing; the
    /// static fields carry parsed arguments and the stop event from Main into Run.
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Levels passed to OfcDbg.DLOGEX; informational messages use 8 and failures use 5.
        /// </summary>
        private const int LOG_LEVEL_INFO = 8;
        private const int LOG_LEVEL_ERROR = 5;
        private const string LOG_MODULE = "-LOGACC-";

        //--Member data begin--
        private ManualResetEvent m_ShutdownEvent;
        /// <summary>
        /// Holds one MessageQueue per worker, all opened on the same queue path, each with its own
        /// pending BeginReceive, so up to nNumberOfWorker messages can be processed at once; closed
        /// after the stop event.
        /// </summary>
        private ArrayList m_ProcessingMQs;
        /// <summary>
        /// Filled from the XML configuration in Run and read by OpenQueue to build the queue path.
        /// </summary>
        private CBulkCopyQueue m_BulkCopyQueue;
        /// <summary>
        /// Built by InitDB; CreateSqlConnectionObject reads its ConnectionBuilder, so no connection
        /// can be made before InitDB runs.
        /// </summary>
        private CDatabaseInfo m_DBInfo;
        /// <summary>
        /// Set once the stop event fires; mq_ReceiveCompleted then returns without calling
        /// BeginReceive again, which ends receiving on that queue.
        /// </summary>
        private bool m_bShutdown;
        private string m_strOfcServerINI;
        private string m_strCfgPath;
        /// <summary>
        /// Maps table name to an empty DataTable with that table's columns, filled once before
        /// receiving starts and afterwards only read by the receive callbacks.
        /// </summary>
        private Dictionary<string, System.Data.DataTable> m_logTableSchemas;
        public static String m_strDBCfgPath;
        public static String m_strMQCfgPath;
        /// <summary>
        /// Number of child processes the supervisor starts; set by /numproc, capped at
        /// Constant.MAX_CHILDPROCESS.
        /// </summary>
        public static int m_nNumOfChildProc;
        public static bool m_bRunAsChildProc;
        /// <summary>
        /// Named manual-reset stop event; the supervisor waits on it as slot 0 of its handle array
        /// and a child waits on it at the end of Run.
        /// </summary>
        public static WaitHandle m_waitHandle;
        /// <summary>
        /// Per-parent event name built from the PID given after /childstopevent; only used when
        /// /childproc is also present.
        /// </summary>
        public static String m_strChildStopEvent;

        /// <summary>
        /// Sends the outbreak-check request with the two counts over the named pipe. 20000 is
        /// passed to Connect as its timeout. The bytes are written only when Connect succeeds, and
        /// the pipe is closed in both cases. Exceptions are not caught here and reach the caller.
        /// </summary>
        private static void csocTriggerOutbreakChecking(int nNewVirusLog, int nNewSpywareLog)
        {
            CMsgSerializer MsgSerializer = new CMsgSerializer("OC_TRIGGER_OUTBREAK_CHECKING", 1);
            MsgSerializer.Put(nNewVirusLog);
            MsgSerializer.Put(nNewSpywareLog);
            COfcPipeClient pipeClient = new COfcPipeClient("OfcServerNamePipe");
            if (pipeClient.Connect(20000))
            {
                    pipeClient.WriteBytes(MsgSerializer.SerializeToBuffer());
            }
            pipeClient.Close();
        }
        /// <summary>
        /// With GLOBAL_EVENT_STOP as prefix and PID 1234 this yields the prefix followed by
        /// "_1234". The parent passes its own PID, so parent and children compute the same name.
        /// </summary>
        private static string GetChildStopEventName(int ProcessID)
        {
            return Constant.GLOBAL_EVENT_STOP + "_" + Convert.ToString(ProcessID);
        }
        /// <summary>
        /// Returns 0 on every path that does not throw, including when no arguments are given; a
        /// supervisor therefore restarts a child only when it ends by an unhandled exception or
        /// another nonzero exit.
        /// </summary>
        private static int Main(string[] args)
        {
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE,  OfcDbg.GetCallerInfo(), "Main >>");
            if (args.Length != 0)
            {
                Program obj = null;
                bool bFoundArg = false;
                bool bIsStop = false;
                m_nNumOfChildProc = 0;
                m_bRunAsChildProc = false;
                // This rule only matters when the EventWaitHandle below creates the event; it
                // gives the built-in Administrators group full control over it.
                EventWaitHandleAccessRule rule = new EventWaitHandleAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), EventWaitHandleRights.FullControl, AccessControlType.Allow);
                EventWaitHandleSecurity security = new EventWaitHandleSecurity();
                security.AddAccessRule(rule);

                // A switch that takes a value consumes the next argument; when that argument is
                // missing the switch is ignored, and a repeated switch keeps its last value.
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i].Equals("/stop", StringComparison.OrdinalIgnoreCase))
                    {
                        bIsStop = true;
                    }
                    else if (args[i].Equals("/mqcfg", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        if (i < args.Length)
                        {
                            bFoundArg = true;
                            m_strMQCfgPath = args[i];
                            // The path is stored in absolute form, resolved against the current
                            // directory.
                            m_strMQCfgPath = Path.GetFullPath(m_strMQCfgPath);
                        }
                    }
                    else if (args[i].Equals("/dbcfg", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        if (i < args.Length)
                        {
                            bFoundArg = true;
                            m_strDBCfgPath = args[i];
                            m_strDBCfgPath = Path.GetFullPath(m_strDBCfgPath);
                        }
                    }
                    else if (args[i].Equals("/numproc", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        if (i < args.Length)
                        {
                            bFoundArg = true;

                            if (args[i] != null)
                            {
                                // Int32.Parse throws FormatException for non-numeric text, and
                                // Main does not catch it.
                                m_nNumOfChildProc = Int32.Parse(args[i]);
                            }
                            else
                            {
                                m_nNumOfChildProc = Constant.SYSTEM_DEFAULT_CHILDPROCESS;
                            }

                            // Only the upper bound is enforced here.
                            if (m_nNumOfChildProc > Constant.MAX_CHILDPROCESS)
                            {
                                m_nNumOfChildProc = Constant.MAX_CHILDPROCESS;
                            }
                        }
                    }
                    else if (args[i].Equals("/childproc", StringComparison.OrdinalIgnoreCase))
                    {
                        m_bRunAsChildProc = true;
                        bFoundArg = true;
                    }
                    else if (args[i].Equals("/childstopevent", StringComparison.OrdinalIgnoreCase))
                    {
                        i++;
                        if (i < args.Length)
                        {
                            // The child receives the parent's PID here and turns it into the
                            // parent-specific stop event name.
                            m_strChildStopEvent = GetChildStopEventName(Int32.Parse(args[i]));
                        }
                    }
                }

                String StopEventName = null;
                // A child listens only to its parent's event, so stopping one supervisor tree
                // leaves others running; every other mode uses the global event.
                if (m_strChildStopEvent != null && m_strChildStopEvent.Length > 0 && m_bRunAsChildProc)
                {
                    StopEventName = m_strChildStopEvent;
                }
                else
                {
                    StopEventName = Constant.GLOBAL_EVENT_STOP;
                }

                bool MyEventWasCreated = false;
                // Creates the named event, or opens it if it already exists. Being manual-reset,
                // it stays signaled until Reset, so every waiter on it wakes.
                m_waitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, StopEventName, out MyEventWasCreated, security);
                
                // With /stop the process signals the event and exits without doing work. Adding
                // /childproc and /childstopevent with a PID targets the children of that
                // supervisor instead of the global event.
                if (bIsStop == true)
                {
                    try
                    {
                        // The handle taken above keeps the name alive, so this opens the same
                        // kernel object with only the rights needed to set it.
                        EventWaitHandle myEvent = EventWaitHandle.OpenExisting(StopEventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        if (myEvent != null)
                        {
                            if (myEvent.Set() == false)
                            {
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Fail to Signal stop event");
                            }
                            myEvent.Close();
                        }
                        else
                        {
                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Unable to open an existing event [{0}]", StopEventName);
                        }
                    }
                    catch (WaitHandleCannotBeOpenedException)
                    {
                        OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Named event [{0}] does not exist", StopEventName);
                    }
                    catch (Exception ex)
                    {
                        OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "An exception occurred when opening an existing event object: {0}", ex.Message);
                    }
                }
                else if (bFoundArg == true && !m_bRunAsChildProc)
                {
                    // When the count equals the system-default constant, it becomes twice the
                    // processor count, capped. For example, 4 processors give 8 children, unless
                    // MAX_CHILDPROCESS is smaller.
                    if (m_nNumOfChildProc == Constant.SYSTEM_DEFAULT_CHILDPROCESS)
                    {
                        m_nNumOfChildProc = Environment.ProcessorCount;
                        if (m_nNumOfChildProc <= 0)
                        {
                            m_nNumOfChildProc = 1;
                        }

                        m_nNumOfChildProc = m_nNumOfChildProc * 2;
                        if (m_nNumOfChildProc > Constant.MAX_CHILDPROCESS)
                        {
                            m_nNumOfChildProc = Constant.MAX_CHILDPROCESS;
                        }
                    }

                    { // signal any running instance to stop
                        // Setting the global event stops any earlier supervisor that is still
                        // waiting on it. The Reset after one second is required because
                        // m_waitHandle is this same event; left signaled, slot 0 would end the
                        // wait loop below at once.
                        EventWaitHandle myEvent = EventWaitHandle.OpenExisting(StopEventName, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                        myEvent.Set();
                        Thread.Sleep(1000);
                        myEvent.Reset();
                    }

                    // Slot 0 is the stop event and slot i+1 belongs to child i; for example, 8
                    // children give 9 handles.
                    WaitHandle[] waitHandles = new WaitHandle[m_nNumOfChildProc + 1];
                    Process[] obj_Process = new Process[m_nNumOfChildProc];
                    waitHandles[0] = m_waitHandle;

                    // Element 0 of the command-line array is the program path; the remaining
                    // elements are forwarded to the children.
                    string exePath = Environment.GetCommandLineArgs()[0];
                    string[] args_split = Environment.GetCommandLineArgs();
                    string args_child = "";
                    // Arguments containing a space are re-quoted so the child sees them as one
                    // argument. For example, /dbcfg "C:\a b\x.ini" /numproc 4 becomes the same
                    // text followed by /childproc /childstopevent and this PID.
                    for (int i = 1; i < args_split.Length; i++)
                    {
                        if (args_split[i].Contains(" "))
                        {
                            args_child = args_child + "\"" + args_split[i] + "\"";
                        }
                        else
                        {
                            args_child += args_split[i];
                        }
                        args_child += " ";
                    }
                    args_child += " /childproc /childstopevent ";
                    args_child += Convert.ToString(Process.GetCurrentProcess().Id);
                    OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Create Child Process command: {0} {1}", exePath, args_child);
                    for (int i = 0; i < waitHandles.Length - 1; i++)
                    {
                        obj_Process[i] = new Process();
                        obj_Process[i].StartInfo = new ProcessStartInfo();
                        obj_Process[i].StartInfo.FileName = exePath;
                        obj_Process[i].StartInfo.Arguments = args_child;
                        if (obj_Process[i].Start())
                        {
                            // A process handle becomes signaled when the process exits. Putting it
                            // inside a ManualResetEvent lets WaitAny wake on child exit, and
                            // ownsHandle true makes the wrapper close it.
                            SafeWaitHandle swh = new SafeWaitHandle(obj_Process[i].Handle, true);
                            ManualResetEvent mre = new ManualResetEvent(true);
                            mre.SafeWaitHandle = swh;
                            waitHandles[i + 1] = mre;
                        }
                    }
                    int rIndex = 0;
            
                    while (true)
                    {
                        // WaitAny returns the lowest index among the signaled handles, so the stop
                        // event in slot 0 takes precedence over child exits.
                        rIndex = WaitHandle.WaitAny(waitHandles);
                        if (rIndex == 0)
                        {//stop event
                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Stop event was signaled! {0}", rIndex);

                            if (m_bRunAsChildProc == true)
                            {
                                break;
                            }

                            { // singal for child process stop
                                // Each child created an event under this name at startup, so the
                                // parent can open it and set it; every child's Run then wakes. The
                                // parent does not wait for the children to exit.
                                string StopEventNameForChild = GetChildStopEventName(Process.GetCurrentProcess().Id);
                                try
                                {
                                    EventWaitHandle myEvent = EventWaitHandle.OpenExisting(StopEventNameForChild, EventWaitHandleRights.Modify | EventWaitHandleRights.Synchronize);
                                    if (myEvent != null)
                                    {
                                        if (myEvent.Set() == false)
                                        {
                                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Fail to Signal stop event");
                                        }
                                        myEvent.Close();
                                    }
                                    else
                                    {
                                        OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Unable to open an existing event [{0}]", StopEventNameForChild);
                                    }
                                }
                                catch (WaitHandleCannotBeOpenedException)
                                {
                                    OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Named event [{0}] does not exist", StopEventNameForChild);
                                }
                                catch (Exception ex)
                                {
                                    OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "An exception occurred when opening an existing event object: {0}", ex.Message);
                                }
                            }
                            break;
                        } else {
                            // A nonzero exit code restarts the child in the same slot with the
                            // same arguments. The new process handle replaces the signaled one,
                            // which would otherwise stay signaled and make WaitAny return this
                            // slot forever.
                            if (obj_Process[rIndex - 1].ExitCode != 0)
                            {
                                obj_Process[rIndex - 1] = new Process();
                                obj_Process[rIndex - 1].StartInfo = new ProcessStartInfo();
                                obj_Process[rIndex - 1].StartInfo.FileName = exePath;
                                obj_Process[rIndex - 1].StartInfo.Arguments = args_child;
                                if (obj_Process[rIndex - 1].Start())
                                {
                                    SafeWaitHandle swh = new SafeWaitHandle(obj_Process[rIndex - 1].Handle, true);
                                    ManualResetEvent mre = new ManualResetEvent(true);
                                    mre.SafeWaitHandle = swh;
                                    waitHandles[rIndex] = mre;
                                }

                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Recreated child process...");
                            }
                            else
                            {// not started again: wait no more on its signaled handle
                                waitHandles[rIndex] = new ManualResetEvent(false);
                            }
                        }
                    }
                }
                else if (bFoundArg == true && m_bRunAsChildProc == true)
                {
                    // Child role: does the queue-to-database work until the stop event is set,
                    // then returns, so Main exits with 0.
                    obj = new Program();
                    obj.Run(m_strMQCfgPath, m_strDBCfgPath);
                }                
            }
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Main <<");
            return 0;
        }
        //--Member function begin--
        public void Run(string strMQCfgFilePath, string strDBCfgFilePath)
        {
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Processing start.");
            // Fresh state for this run; the worker queues are created further down once the
            // settings are known.
            m_bShutdown = false;
            m_BulkCopyQueue = new CBulkCopyQueue();
            m_ShutdownEvent = new ManualResetEvent(false);
            m_ProcessingMQs = new ArrayList();
            // get parameters
            // 1. MessageQueue configurations

            if (String.IsNullOrEmpty(strMQCfgFilePath))
            {
                // When no path is given, the file is looked up by a relative name, i.e. in the
                // process's current directory.
                strMQCfgFilePath = ".\\";
                strMQCfgFilePath += Constant.XML_LOG_ACCESSOR_CFG;
                Path.GetFullPath(strMQCfgFilePath);
            }

            if (String.IsNullOrEmpty(strDBCfgFilePath))
            {
                strDBCfgFilePath = ".\\";
                strDBCfgFilePath += Constant.OFCSERVER_INI;
                Path.GetFullPath(strDBCfgFilePath);
            }

            // Stored for InitDB, which reads the INI through this path.
            m_strOfcServerINI = strDBCfgFilePath;
            m_strCfgPath = strMQCfgFilePath;
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: OfcServer INI path: {0}", m_strOfcServerINI);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MessageQueue Configureation path: {0}", m_strCfgPath);
            string strWorks = "";
            // The settings come from the first node matching XPATH_QUEUE (name, label, worker
            // count, path) and the first node matching XPATH_MQHOST (host text and format
            // attribute).
            XPathDocument xPathDoc = new XPathDocument(m_strCfgPath);
            XPathNavigator navigator = xPathDoc.CreateNavigator();
            XPathNodeIterator xPathNodeIterator = navigator.Select(Constant.XPATH_QUEUE);
            xPathNodeIterator.MoveNext();
            m_BulkCopyQueue.strName = xPathNodeIterator.Current.GetAttribute(Constant.QCFG_NAME, "");
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: BulkCopyQueue MQ queue name: {0}", m_BulkCopyQueue.strName);

            m_BulkCopyQueue.strLabel = xPathNodeIterator.Current.GetAttribute(Constant.QCFG_LABEL, "");
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: BulkCopyQueue MQ queue label: {0}", m_BulkCopyQueue.strLabel);
            strWorks = xPathNodeIterator.Current.GetAttribute(Constant.QCFG_WORKS, "");
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: BulkCopyQueue MQ queue worker threads: {0}", strWorks);
            // An empty or non-numeric worker attribute makes int.Parse throw FormatException,
            // which Run does not catch; zero or negative values become one worker.
            m_BulkCopyQueue.nNumberOfWorker = int.Parse(strWorks, System.Globalization.NumberStyles.Integer);    
            if (m_BulkCopyQueue.nNumberOfWorker <= 0)
            {
                m_BulkCopyQueue.nNumberOfWorker = 1;
            }
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ work threads: {0}", m_BulkCopyQueue.nNumberOfWorker);
            m_BulkCopyQueue.strPath = xPathNodeIterator.Current.GetAttribute(Constant.QCFG_PATH, "");
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ queue path: {0}", m_BulkCopyQueue.strPath);

            xPathNodeIterator = navigator.Select(Constant.XPATH_MQHOST);
            xPathNodeIterator.MoveNext();
            // The host is the element's text, while the format comes from an attribute of the same
            // element.
            m_BulkCopyQueue.strHost = xPathNodeIterator.Current.Value;
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ host: {0}", m_BulkCopyQueue.strHost);

            m_BulkCopyQueue.strFormat = xPathNodeIterator.Current.GetAttribute(Constant.QCFG_FORMAT, "");
            if (m_BulkCopyQueue.strFormat.Length == 0)
            {
                // An empty or absent format attribute falls back to QCFG_DEFAULT_FORMAT.
                m_BulkCopyQueue.strFormat = Constant.QCFG_DEFAULT_FORMAT;
            }
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ format: {0}", m_BulkCopyQueue.strFormat);

            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ host: {0}", m_BulkCopyQueue.strHost);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ format: {0}", m_BulkCopyQueue.strFormat);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ queue name: {0}", m_BulkCopyQueue.strName);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ queue label: {0}", m_BulkCopyQueue.strLabel);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ queue path: {0}", m_BulkCopyQueue.strPath);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: MQ work threads: {0}", m_BulkCopyQueue.nNumberOfWorker);
            // 2. init database 
            if (InitDB() == false)
            {
                // Returning here ends Run, so Main returns 0 and the supervisor treats this child
                // as finished normally and does not restart it.
                return;
            }

            // Schemas must be cached before any receive is armed, because DoBulkCopy clones them.
            RetrieveLogTableSchema();

            for (int i = 0; i < m_BulkCopyQueue.nNumberOfWorker; i++)
            {
                // OpenQueue returns null when it fails, and that null is kept in the list. Its
                // BeginReceive below then throws; the exception is caught and logged, and that
                // worker stays idle.
                MessageQueue mq = OpenQueue(m_BulkCopyQueue);
                m_ProcessingMQs.Add(mq);
            }

            for (int i = 0; i < m_BulkCopyQueue.nNumberOfWorker; i++)
            {
                try
                {
                    ((MessageQueue)m_ProcessingMQs[i]).BeginReceive();
                    OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Queue started receiving successfully.");
                }
                catch (Exception ex)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: A queue exception occurred at BeginReceive(): {0}", ex.Message);
                }
            }
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Wait for the process shutdown event.");
            // The calling thread only waits here; all processing happens in the receive callbacks
            // until the stop event is set.
            m_waitHandle.WaitOne();
            // Set before closing so that callbacks completing during shutdown return without
            // re-arming.
            m_bShutdown = true;
            foreach (MessageQueue mq in m_ProcessingMQs)
            {
                CloseQueue(mq);
            }

            DeinitDB();
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Processing end.");
        }

        //--Member function private begin--
        private void RetrieveLogTableSchema()
        {
            // Each table is queried with CommandBehavior.SchemaOnly, so no rows are read.
            // DataTable.Load builds typed columns in table order, which LogDataBinding later fills
            // field by field.
            m_logTableSchemas = new Dictionary<string, DataTable>();

            SqlConnection con = CreateSqlConnectionObject(m_DBInfo);

            foreach (string strTableName in Constant.LOG_TABLES)
            {
                DataTable dataTable = new System.Data.DataTable();
                string sqlCmd = @"SELECT * FROM dbo." + strTableName;
                // The connection is opened and closed per table. Any SQL failure, or a repeated
                // name in LOG_TABLES (Dictionary.Add throws), propagates out of Run uncaught.
                con.Open();
                SqlCommand command = new SqlCommand(sqlCmd, con);
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: RetrieveLogTableSchema Table={0} Begin", strTableName);
                SqlDataReader reader = command.ExecuteReader(System.Data.CommandBehavior.SchemaOnly);
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: RetrieveLogTableSchema Table={0} End", strTableName);
                dataTable.Load(reader);
                m_logTableSchemas.Add(strTableName, dataTable);
                con.Close();
            }
        }
        /// <summary>
        /// Returns null for a table not listed in LOG_TABLES.
        /// </summary>
        private DataTable GetLogTableSchema(string strTableName)
        {
            DataTable dt = null;
            if (m_logTableSchemas.ContainsKey(strTableName))
            {
                dt = m_logTableSchemas[strTableName];
            }
            return dt;
        }
        /// <summary>
        /// Converts one message field to the column's type by its CLR type name. Empty fields
        /// become 0 for integer columns and DBNull for DateTime and Guid. Column types not listed
        /// are left unassigned and keep the new row's default. Parse failures throw to
        /// LogDataBinding.
        /// </summary>
        private void BindData(ref DataRow row, DataColumn col, object v)
        {
            string strVal = (string)v;
            switch (col.DataType.Name)
            {
                case "String":
                case "string":
                    row[col.ColumnName] = strVal;
                    break;
                case "Int32":
                    if (strVal.Length > 0)
                        row[col.ColumnName] = int.Parse(strVal);
                    else
                        row[col.ColumnName] = 0;
                    break;
                case "Int16":
                    if (strVal.Length > 0)
                        row[col.ColumnName] = Int16.Parse(strVal);
                    else
                        row[col.ColumnName] = (Int16)0;
                    break;
                case "Int64":
                    if (strVal.Length > 0)
                        row[col.ColumnName] = Int64.Parse(strVal);
                    else
                        row[col.ColumnName] = (Int64)0;
                    break;
                case "DateTime":
                    // The pattern is year-month-day then hour:minute:second on a 24-hour clock;
                    // single-digit fields are allowed, and the null provider means the current
                    // culture is used.
                    if (strVal.Length > 0)
                        row[col.ColumnName] = DateTime.ParseExact(strVal, "yyyy'-'M'-'d H':'m':'s", null);
                    else
                        row[col.ColumnName] = System.DBNull.Value;
                    break;
                case "Guid":
                    if (strVal.Length > 0)
                        row[col.ColumnName] = new Guid(strVal);
                    else
                        row[col.ColumnName] = System.DBNull.Value;
                    break;
            }
        }
        /// <summary>
        /// Consumes the iterator one field per non-auto-increment column, in column order, and adds
        /// a row each time all such columns are filled. It returns true if at least one field was
        /// bound, even when that field was in a row that was discarded.
        /// </summary>
        private bool LogDataBinding(string strTableName, int nLogVersion, ref System.Data.DataTable DestDataTable, ref IEnumerator iterator)
        {
            bool bRet = false;
            bool bGetSomeColumn = false;
            System.Data.DataRow row = null;
            do
            {
                row = DestDataTable.NewRow();
                foreach (DataColumn Col in DestDataTable.Columns)
                {
                    // Identity columns take no field, so the message must omit them and the field
                    // count per row equals the number of non-auto-increment columns.
                    if (!Col.AutoIncrement)
                    {
                        try
                        {
                            // With 3 bindable columns and fields a through g, rows (a,b,c) and
                            // (d,e,f) are added; g starts a third row, the next MoveNext fails,
                            // and that partial row is discarded.
                            bGetSomeColumn = iterator.MoveNext();
                            if (!bGetSomeColumn)
                            {
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: End of data");
                                break;
                            }
                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: column[{0}] value[{1}]", Col.ColumnName, iterator.Current);
                            BindData(ref row, Col, iterator.Current);
                            bRet = true;
                        }
                        catch (System.InvalidOperationException ex)
                        {
                            // A failed conversion is logged and skipped; the iterator has already
                            // advanced, so the following fields stay aligned with their columns
                            // and the column keeps its default.
                            OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at LogDataBinding(): {0}", ex.Message);
                        }
                        catch (System.Exception ex)
                        {
                            OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at LogDataBinding(): {0}", ex.Message);
                        }

                    }
                    
                }
                // The end of the fields ends the outer loop, dropping any partial row.
                if (!bGetSomeColumn)
                    break;
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Add one row");
                try
                {
                    // A row that the DataTable rejects, for example on a constraint, is logged and
                    // dropped, and binding continues with the next row.
                    DestDataTable.Rows.Add(row);
                }
                catch (System.Exception ex)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at LogDataBinding(): {0}", ex.Message);
                }
            } while (true);

            return bRet;
        }

        /// <summary>
        /// Writes one message to SQL Server. The message is split on LOG_DATA_DELIMITER into a
        /// type, table name, protocol version and column count. Under protocol version 3 that many
        /// more fields follow, which are skipped. The remaining fields are the row values in
        /// row-major order.
        /// </summary>
        private void DoBulkCopy(string strMessage)
        {
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Bulk Copy begin. Content length[{0}]", strMessage.Length);

            SqlConnection conn = CreateSqlConnectionObject(m_DBInfo);


            // Up to three open attempts. A SqlException mentioning "Timeout" is retried on the
            // first two attempts, and any other SqlException gives up at once. Other exceptions
            // are retried, giving up after the third attempt, so the message is lost without a
            // write.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        conn.Open();
                    }
                    break;
                }
                catch (SqlException e)
                {
                    if (e.Message.Contains("Timeout") && i < 2)
                    {
                        continue;
                    }

                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SqlException exception occurred at Open Connection.: {0}", e.Message);
                    return;
                }
                catch (Exception e)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An exception occurred at Open Connection.: {0}", e.Message);
                    if (i == 2)
                    {
                        return;
                    }
                }
            }

            using (SqlBulkCopy bulkCopy = new SqlBulkCopy(conn))
            {
                string strTableName = null;
                DataTable DestDataTable = null;

                try
                {
                    // Split keeps empty fields, so a trailing delimiter adds one empty field at
                    // the end.
                    IEnumerator iterator = strMessage.Split(Constant.LOG_DATA_DELIMITER).GetEnumerator();
                    iterator.MoveNext();
                    string strTableType = (string)iterator.Current;
                    OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: BCT[{0}] Length={1}", strTableType, strTableType.Length);
                    // Messages of any other type are ignored after parsing the first field, and
                    // nothing is written.
                    if (strTableType == Constant.BULKCOPY_TYPE_TABLE)
                    {
                        iterator.MoveNext();
                        strTableName = (string)iterator.Current;
                        iterator.MoveNext();
                        // A missing or non-numeric version or count makes int.Parse throw; the
                        // general catch below logs it and the message is dropped.
                        int nLogVersion = int.Parse((string)iterator.Current);
                        iterator.MoveNext();
                        int nNumOfColumn = int.Parse((string)iterator.Current);

                        if (nLogVersion == Constant.LOGHANDLER_PROTOCOL_VERSION_3)
                        {
                            for (int i = 0; i < nNumOfColumn; i++)
                            {
                                iterator.MoveNext();
                            }
                        }

                        // Clone copies only the column layout from the cache, giving each message
                        // its own table. An unknown table name makes GetLogTableSchema return
                        // null, and the resulting exception is caught below.
                        DestDataTable = GetLogTableSchema(strTableName).Clone();
                        bulkCopy.DestinationTableName = strTableName;
                        // Rows are sent to the server in batches of 1000.
                        bulkCopy.BatchSize = 1000;

                        OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: tablename[{0}]", strTableName);
                        if (LogDataBinding(strTableName, nLogVersion, ref DestDataTable, ref iterator))
                        {
                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: BulkCopy to server");
                            // The table is written in one call after all rows are bound, so a
                            // failure here is logged by the catch below and none of this message's
                            // rows are retried.
                            bulkCopy.WriteToServer(DestDataTable);
                            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: {0} records of table [{1}] were copied", DestDataTable.Rows.Count, strTableName);

                            // One outbreak-check request is sent per successful message, with a
                            // count of 1, whatever the number of rows copied.
                            if (strTableName == "TBL_VIRUS_LOG")
                            {
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: trigger Virus Outbreak Check >>");
                                csocTriggerOutbreakChecking(1, 0);
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: trigger Virus Outbreak Check <<");
                            }
                            else if (strTableName == "TBL_SPYWARE_LOG")
                            {
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: trigger Spyware Outbreak Check >>");
                                csocTriggerOutbreakChecking(0, 1);
                                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: trigger Spyware Outbreak Check <<");
                            }
                        }
                        DestDataTable.Rows.Clear();
                    }
                }
                catch (SqlException ex)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at DoBulkCopy(): {0}", ex.Message);
                }
                catch (Exception ex)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at DoBulkCopy(): {0}", ex.Message);
                }
                // With Pooling enabled in InitDB, closing returns the physical connection to the
                // pool.
                if (conn.State == System.Data.ConnectionState.Open)
                {
                    conn.Close();
                }
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Bulk Copy end.");
            }
            if (conn != null)
            {
                conn.Dispose();
            }
        }
        /// <summary>
        /// Completion handler for each worker queue. It ends the receive, reads the body, bulk
        /// copies it, then calls BeginReceive on the same queue. Every catch also calls
        /// BeginReceive, so one bad message does not stop that worker.
        /// </summary>
        private void mq_ReceiveCompleted(object sender, ReceiveCompletedEventArgs e)
        {
            if (m_bShutdown == true)
            {
                return;
            }

            MessageQueue mq = null;
            try
            {
                String body = null;
                try
                {
                    mq = (MessageQueue)sender;
                    // End the asynchronous receive operation.
                    Message message = mq.EndReceive(e.AsyncResult);
                    // The body is read directly from BodyStream as UTF-16 (Encoding.Unicode) text;
                    // the XmlMessageFormatter is not involved in this read.
                    using (StreamReader r = new StreamReader(message.BodyStream, Encoding.Unicode))
                    {
                        body = r.ReadToEnd();
                        r.Close();
                    }
                }
                catch (MessageQueueException ex)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An message queue exception occurred at mq_ReceiveCompleted(): {0}", ex.Message);
                    // Rethrown so that the outer MessageQueueException handler re-arms the
                    // receive; body stays null, so no bulk copy is attempted.
                    throw;
                }

                if (body != null)
                {
                    DoBulkCopy(body);
                }

                if (mq != null)
                {
                    mq.BeginReceive();
                }
            }
            catch (SqlException ex)
            {
                OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SQL exception occurred at mq_ReceiveCompleted() ErrorMsg{ {0}. Recover it", ex.Message);
                mq.BeginReceive();
            }
            catch (MessageQueueException ex)
            {
                OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An message queue exception occurred at mq_ReceiveCompleted() ErrorMsg{ {0}. Recover it", ex.Message);
                mq.BeginReceive();
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An exception occurred at mq_ReceiveCompleted(): {0}", ex.Message);
                mq.BeginReceive();
            }
        }
        /// <summary>
        /// Loads the connection settings from the INI file through GetPrivateProfileStringA and
        /// GetPrivateProfileIntA, builds the pooled connection string, and test-opens it. It
        /// returns true only if a connection opened and closed.
        /// </summary>
        private bool InitDB()
        {
            bool bRet = false;
            int nDBAuthMode = Constant.SQL_SETUP_AUTH_MODE_SQL;
            m_DBInfo = new CDatabaseInfo();

            StringBuilder sbServerName = new StringBuilder(Constant.MAX_PATH);
            StringBuilder sbDatabaseName = new StringBuilder(Constant.MAX_PATH);
            StringBuilder sbUser = new StringBuilder(Constant.MAX_PATH);
            StringBuilder sbPassword = new StringBuilder(Constant.MAX_PATH);
            StringBuilder sbMinConn = new StringBuilder(Constant.MAX_PATH);
            StringBuilder sbMaxConn = new StringBuilder(Constant.MAX_PATH);

            EncryptDecrypt obj = new EncryptDecrypt();

            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_SERVERNAME, ".\\officescan", sbServerName, Constant.MAX_PATH, m_strOfcServerINI);
            m_DBInfo.strServerName = sbServerName.ToString();

            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_DATABASENAME, "", sbDatabaseName, Constant.MAX_PATH, m_strOfcServerINI);
            m_DBInfo.strDatabase = sbDatabaseName.ToString();

            // Pool bounds default to 5 and 15 when the keys are absent; non-numeric values make
            // int.Parse throw, uncaught here.
            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_MINCONN, "5", sbMinConn, Constant.MAX_PATH, m_strOfcServerINI);
            m_DBInfo.nMinConn = int.Parse(sbMinConn.ToString());

            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_MAXCONN, "15", sbMaxConn, Constant.MAX_PATH, m_strOfcServerINI);
            m_DBInfo.nMaxConn = int.Parse(sbMaxConn.ToString());

            m_DBInfo.nSQLAuthMode = PInvokeAPI.GetPrivateProfileIntA(Constant.DB_SECTION_DBSERVER, Constant.DB_SQLAUTHMODE, nDBAuthMode, m_strOfcServerINI);

            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_USER, "", sbUser, Constant.MAX_PATH, m_strOfcServerINI);
            // User and password are stored encoded in the INI file and decoded with NewDecryptStr
            // before use.
            m_DBInfo.strUser = obj.NewDecryptStr(sbUser.ToString());

            PInvokeAPI.GetPrivateProfileStringA(Constant.DB_SECTION_DBSERVER, Constant.DB_PASSWORD, "", sbPassword, Constant.MAX_PATH, m_strOfcServerINI);
            m_DBInfo.strPassword = obj.NewDecryptStr(sbPassword.ToString());

            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "ServerName:{0}", m_DBInfo.strServerName);
            OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Database:{0}", m_DBInfo.strDatabase);

            //Create Connection Object //
		    m_DBInfo.ConnectionBuilder = new SqlConnectionStringBuilder();
		    m_DBInfo.ConnectionBuilder.DataSource = m_DBInfo.strServerName;
		    m_DBInfo.ConnectionBuilder.InitialCatalog = m_DBInfo.strDatabase;
		    m_DBInfo.ConnectionBuilder.UserID = m_DBInfo.strUser;
		    m_DBInfo.ConnectionBuilder.Password = m_DBInfo.strPassword;
		    // Integrated security is chosen only when the stored mode equals
		    // SQL_SETUP_AUTH_MODE_WIN; otherwise the user ID and password authenticate.
		    m_DBInfo.ConnectionBuilder.IntegratedSecurity = m_DBInfo.nSQLAuthMode == Constant.SQL_SETUP_AUTH_MODE_WIN;
		    m_DBInfo.ConnectionBuilder.MinPoolSize = m_DBInfo.nMinConn;
		    m_DBInfo.ConnectionBuilder.MaxPoolSize = m_DBInfo.nMaxConn;
		    m_DBInfo.ConnectionBuilder.Pooling = true;

		    m_DBInfo.ConnectionBuilder.ConnectTimeout = Constant.SQL_CONNECTION_TIMEOUT_SECOND;
            SqlConnection conn = CreateSqlConnectionObject(m_DBInfo);

            // Three attempts. A SqlException mentioning "Timeout" is retried, as i < 3 holds for
            // every attempt inside this loop, and any other SqlException stops at once. Other
            // exceptions are logged and retried; after three failures bRet stays false.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    if (conn.State == System.Data.ConnectionState.Closed)
                    {
                        conn.Open();
                        conn.Close();
                        bRet = true;
                        break;
                    }
                }
                catch (SqlException e)
                {
                    if (e.Message.Contains("Timeout") && i < 3)
                    {
                        OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SqlException exception occurred at Open Connection but try again. error message: {0}", e.Message);
                        continue;
                    }
                    
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An SqlException exception occurred at Open Connection.: {0}", e.Message);
                    break;
                }
                catch (Exception e)
                {
                    OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: An exception occurred at Open Connection.: {0}", e.Message);
                }
            }

            return bRet;
        }
        /// <summary>
        /// Releases nothing and returns false; Run ignores the result.
        /// </summary>
        private bool DeinitDB()
        {
            bool bRet = false;

            return bRet;
        }

        /// <summary>
        /// A new SqlConnection per call; all share one connection string, so pooled physical
        /// connections are reused across callbacks.
        /// </summary>
        private SqlConnection CreateSqlConnectionObject(CDatabaseInfo dbInfo)
        {
            return new SqlConnection(dbInfo.ConnectionBuilder.ConnectionString);
        }
        private MessageQueue OpenQueue(CBulkCopyQueue queueInfo)
        {
            MessageQueue mq = null;
            
            try
            {
                // The queue path is format + host + path + name joined with no separators, so any
                // separators must be part of the configured values.
                string strPath = m_BulkCopyQueue.strFormat;
                strPath += m_BulkCopyQueue.strHost;
                strPath += m_BulkCopyQueue.strPath;
                strPath += queueInfo.strName;
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Create Queue[{0}] instance", strPath);
                // Opened for receiving only; each worker gets its own instance on the same path.
                mq = new MessageQueue(strPath, QueueAccessMode.Receive);
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Set Queue[{0}] formatter", queueInfo.strName);
                mq.Formatter = new XmlMessageFormatter(new Type[] { typeof(System.String) });
                
                OfcDbg.DLOGEX(LOG_LEVEL_INFO, LOG_MODULE, OfcDbg.GetCallerInfo(), "Info: Set Queue[{0}] ReceiveComplete callback function", queueInfo.strName);
                // The handler is attached before Run calls BeginReceive, so the first completion
                // already reaches mq_ReceiveCompleted.
                mq.ReceiveCompleted += new ReceiveCompletedEventHandler(mq_ReceiveCompleted);

            }
            catch (Exception ex)
            {
                // On failure the queue is logged and returned as null, or as an instance without
                // the handler if a later step threw.
                OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: A queue exception occurred at OpenQueue(): {0}", ex.Message);
            }

            return mq;
        }

        /// <summary>
        /// Returns true when Close succeeds; a null queue left by a failed OpenQueue throws inside
        /// the try and yields false.
        /// </summary>
        private bool CloseQueue(MessageQueue mq)
        {
            bool bRet = false;
            try
            {
                mq.Close();
                bRet = true;
            }
            catch (Exception ex)
            {
                OfcDbg.DLOGEX(LOG_LEVEL_ERROR, LOG_MODULE, OfcDbg.GetCallerInfo(), "Err: A queue exception occurred at CloseQueue(): {0}", ex.Message);
                bRet = false;
            }
            return bRet;
        }
    }
}
