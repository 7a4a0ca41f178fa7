/*
 * Read-only values shared across the program: protocol version numbers, a named stop event,
 * configuration file names, XPath queries and element names for queue settings, INI section and
 * key names for the database server, numeric limits and a list of log table names. Every member is
 * static readonly, so values are fixed once at type initialisation rather than compiled into
 * callers as const values would be.
 */
using System;

namespace LogAccessor
{
    public class Constant
    {
        public static readonly int LOGHANDLER_PROTOCOL_VERSION_1 = 1;
        public static readonly int LOGHANDLER_PROTOCOL_VERSION_2 = 2;
        public static readonly int LOGHANDLER_PROTOCOL_VERSION_3 = 3;

        /// <summary>
        /// The Global\ prefix puts the named kernel object in the machine-wide namespace, so
        /// processes in other sessions can open the same event.
        /// </summary>
        public static readonly string GLOBAL_EVENT_STOP = "Global\\LogAccessorStop";
        public static readonly string OFCSERVER_INI = "ofcserver.ini";
        public static readonly string XML_LOG_ACCESSOR_CFG = "LogAccessorCfg.xml";

        /// <summary>
        /// Absolute XPath from the mqcfg root element; the queue path can match several queue
        /// nodes, the host path names a single element.
        /// </summary>
        public static readonly string XPATH_QUEUE = "/mqcfg/mqserver_completion_recvqueue/queue";
        public static readonly string XPATH_MQHOST = "/mqcfg/mqserver_completion_recvqueue/mqserver_host";      

        public static readonly string QCFG_DEFAULT_FORMAT = "";
        public static readonly string QCFG_FORMAT = "netmq.format";
        public static readonly string QCFG_NAME = "name";
        public static readonly string QCFG_QUEUE_PREFIXNAME = "queue_name_prefix";
        public static readonly string QCFG_LABEL = "label";
        public static readonly string QCFG_PATH = "path";
        public static readonly string QCFG_WORKS = "workerthreads";

        public static readonly string DB_SECTION_DBSERVER = "DBServer";
        public static readonly string DB_SERVERNAME = "Server";
        public static readonly string DB_DATABASENAME = "Database";
        public static readonly string DB_USER = "User";
        public static readonly string DB_PASSWORD = "PWD";
        public static readonly string DB_MINCONN = "PoolMinimum";
        public static readonly string DB_MAXCONN = "PoolMaximum";

        public static readonly string DB_SQLAUTHMODE = "SQLAuthMode";

        public static readonly string BULKCOPY_TYPE_TABLE = "BCT_TABLE";

        public static readonly char LOG_DATA_DELIMITER = '\t';        
        public static readonly int QCFG_DEFAULT_WORKER_THREAD = 4;
        public static readonly int SQL_SETUP_AUTH_MODE_SQL = 5020;
        public static readonly int SQL_SETUP_AUTH_MODE_WIN = 5030;

        /// <summary>
        /// Matches the classic Windows path length limit, which counts the terminating null
        /// character.
        /// </summary>
        public static readonly int MAX_PATH = 260;
        /// <summary>
        /// Measured in seconds, the unit SqlConnection timeouts use.
        /// </summary>
        public static readonly int SQL_CONNECTION_TIMEOUT_SECOND = 60;
        /// <summary>
        /// The default of 0 lies outside the 1 to 32 range set by the minimum and maximum below.
        /// </summary>
        public static readonly int SYSTEM_DEFAULT_CHILDPROCESS = 0;
        public static readonly int MAX_CHILDPROCESS = 32;
        public static readonly int MIN_CHILDPROCESS = 1;

        /// <summary>
        /// Eighteen table names; readonly fixes only the array reference, so individual elements
        /// can still be reassigned.
        /// </summary>
        public static readonly String[] LOG_TABLES = { "TBL_AEGIS_BM_LOG", "TBL_AEGIS_DAC_LOG",
            "TBL_BACKUP_LOG", "TBL_CCCA_LOG", "TBL_CFW_LOG", "TBL_DLP_LOG", "TBL_NCIE_LOG", "TBL_RESTORE_LOG",
            "TBL_SPECIAL_LOG", "TBL_SPYWARE_LOG","TBL_SPYWARE_ITEM", "TBL_SPYWARE_COUNT",
            "TBL_URLFILTERING_LOG", "TBL_VIRUS_LOG","TBL_SCAN_OP_LOG",
            "TBL_TRENDX_LOG", "TBL_TRENDX_LOG_DETAILED", "TBL_RANSOMWARE_LOG"
        };
    }
}
