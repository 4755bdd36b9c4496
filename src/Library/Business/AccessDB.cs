using System.Data.SqlClient;

namespace Library.Business
{
    public class AccessDB
    {
        // Set by the calling program before any read or write of the log.
        public static string ConnectionString { get; set; }

        public SqlConnection Conn
        {
            get { return new SqlConnection(ConnectionString); }
        }
    }
}
