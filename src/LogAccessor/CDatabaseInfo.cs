/*
 * Plain data holder for a database server's name, credentials, authentication mode and pool sizes,
 * plus a public SqlConnectionStringBuilder field.
 */
using System.Data.SqlClient;

namespace LogAccessor
{
    public class CDatabaseInfo
    {
        public string strDatabase;
        public string strServerName;
        public string strUser;
        public string strPassword;
        public int nSQLAuthMode;
        public int nMinConn;
        public int nMaxConn;        

        public SqlConnectionStringBuilder ConnectionBuilder;
    }
}
