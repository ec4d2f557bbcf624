/*
 * Wraps a single OLE DB connection. Open creates the connection from the stored string and opens
 * it. Excute, Read and Scalar each build a command on mConn as it currently stands, so Open must
 * come first. Close ends the connection.
 */
using System.Data.OleDb;

namespace Timing
{
    public class DB
    {
        private OleDbConnection mConn;
        private string mConnectionString;

        public DB(string pConnectionString)
        {
            this.mConnectionString = pConnectionString;
        }

        public void Close()
        {
            // Nothing to close when Open never created the connection.
            if (this.mConn != null) this.mConn.Close();
        }

        public int Excute(string pSql)
        {
            OleDbCommand command = new OleDbCommand(pSql, this.mConn);
            // Returns the row count reported by ExecuteNonQuery.
            return command.ExecuteNonQuery();
        }

        public void Open()
        {
            this.mConn = new OleDbConnection(this.mConnectionString);
            this.mConn.Open();
        }

        public OleDbDataReader Read(string pSql)
        {
            OleDbCommand command = new OleDbCommand(pSql, this.mConn);
            // The returned reader reads over mConn, so it works only while that connection stays
            // open.
            return command.ExecuteReader();
        }

        public object Scalar(string pSql)
        {
            OleDbCommand command = new OleDbCommand(pSql, this.mConn);
            // Returns the first column of the first row, or null when the query yields no rows.
            return command.ExecuteScalar();
        }

        public OleDbConnection Conn
        {
            get
            {
                return this.mConn;
            }
        }

        public string ConnectionString
        {
            get
            {
                return this.mConnectionString;
            }
        }
    }
}
