/*
 * Reads and writes rows of the tbSYS_LogErr error-log table on SQL Server. Each database method
 * gets a new connection from AccessDB, runs one stored procedure or text command, and closes the
 * connection in finally, so no connection is shared between calls. Callers set the properties
 * first and then call a write method. The write methods take the row key from Id_find, while
 * countRows_Key reads Id. The count, max and most getDataTable methods log a SqlException through
 * Log_DB and rethrow it; getDataTable_Time and getDataTable_Where return null instead, the write
 * methods return -1, and doSQL rethrows without logging.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MyLog;

namespace Library.Business
{
    /// <summary>
    /// One instance carries the values of a single log row for the write methods; the read methods
    /// ignore these properties, except countRows_Key, which sends Id.
    /// </summary>
    public class Cls_SYS_LogErr
    {
        /// <summary>
        /// Stored procedure names; each Parameters.Add call below must match the parameter list of
        /// the procedure it calls. The count, count-key and hidden-select procedures are named
        /// inline instead.
        /// </summary>
        protected const string st_SYS_LogErr_Insert = "st_SYS_LogErr_Insert";
        protected const string st_SYS_LogErr_Update = "st_SYS_LogErr_Update";
        protected const string st_SYS_LogErr_Update_Hidden = "st_SYS_LogErr_Update_Hidden";
        protected const string st_SYS_LogErr_Delete = "st_SYS_LogErr_Delete";
        protected const string st_SYS_LogErr_SelectAll = "st_SYS_LogErr_SelectAll";
        protected const string st_SYS_LogErr_SelectAll_Key = "st_SYS_LogErr_SelectAll_Key";
        protected const string st_SYS_LogErr_SelectByID = "st_SYS_LogErr_SelectByID";
        protected const string st_SYS_LogErr_SelectByID_Stand = "st_SYS_LogErr_SelectByID_Stand";
        /// <summary>
        /// Used in the text built by getMaxIdAuto, getDataTable_Time and getDataTable_Where, and as
        /// the NameClass of each entry logged on a SqlException.
        /// </summary>
        protected const string TABLE_NAME = "tbSYS_LogErr";
        /// <summary>
        /// Holds the SQL text last built by getMaxIdAuto, getDataTable_Time or getDataTable_Where;
        /// getDataTable_SQL_pro and doSQL take a parameter of the same name that hides this field.
        /// </summary>
        protected string sSQL;
        //Fields
        private int _id_find;
        private int _id;
        private DateTime _time_Sort;
        private string _nameClass;
        private string _description;
        private bool _hidden;
        #region [ Properties ]
        /// <summary>
        /// Key that doUpdate, doUpdateHidden and doDelete send to pick the row; it is separate from
        /// Id, so setting only Id leaves these methods sending 0.
        /// </summary>
        public int Id_find
        {
            get { return _id_find; }
            set { _id_find = value; }
        }
        public int Id
        {
            get { return _id; }
            set { _id = value; }
        }
        /// <summary>
        /// A value whose Year is 1, as default(DateTime) has, is sent as NULL by doInsert and
        /// doUpdate.
        /// </summary>
        public DateTime Time_Sort
        {
            get { return _time_Sort; }
            set { _time_Sort = value; }
        }
        public string NameClass
        {
            get { return _nameClass; }
            set { _nameClass = value; }
        }
        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
        /// <summary>
        /// Sent only by doInsert and doUpdateHidden; doUpdate does not send it.
        /// </summary>
        public bool Hidden
        {
            get { return _hidden; }
            set { _hidden = value; }
        }
        #endregion
        #region [ NAME FIELD ]
        /// <summary>
        /// Column names held as public instance fields, which callers can change per instance; no
        /// method in this class reads them.
        /// </summary>
        public string fn_Id = "Id";
        public string fn_Time_Sort = "Time_Sort";
        public string fn_NameClass = "NameClass";
        public string fn_Description = "Description";
        public string fn_Hidden = "Hidden";
        #endregion

        /// <summary>
        /// Leaves every field at its default, so Time_Sort has Year 1 and an insert from this state
        /// sends NULL for it.
        /// </summary>
        public Cls_SYS_LogErr()
        {
            try
            {

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Fills the four values doInsert sends; Id and Id_find stay 0.
        /// </summary>
        public Cls_SYS_LogErr(DateTime time_sort, string nameclass, string description, bool hidden)
        {
            _time_Sort = time_sort;
            _nameClass = nameclass;
            _description = description;
            _hidden = hidden;
        }
        #region [ Main ]
        /// <summary>
        /// Returns the int the st_SYS_LogErr_Count procedure gives for the Hidden flag.
        /// Log_DB.setLog calls this with false to decide when to empty the table, and a failure
        /// here calls setLog again, which its guard stops.
        /// </summary>
        public int countRows(bool Hidden)
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand("st_SYS_LogErr_Count", myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Parameters.Add("@Hidden", SqlDbType.Bit).Value = Hidden;
            try
            {
                myConnect.Open();
                return (int)myCommand.ExecuteScalar();
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }

        }
        /// <summary>
        /// True only when the procedure returns exactly 1 for this.Id; a result of 0, 2 or more
        /// gives false.
        /// </summary>
        public bool countRows_Key()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand("st_SYS_LogErr_Count_Key", myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                myCommand.Parameters.Add("@Id", SqlDbType.Int).Value = this.Id;
                myConnect.Open();
                if ((int)myCommand.ExecuteScalar() == 1) { return true; } else return false;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);

                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }

        }

        public int getMaxIdAuto()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            // Plain text rather than a procedure. On an empty table MAX yields NULL, which arrives
            // as DBNull.Value and is returned as 0; with Ids 3 and 7 the result is 7.
            sSQL = "SELECT MAX(Id) FROM " + TABLE_NAME + "";
            SqlCommand myCommand = new SqlCommand(sSQL, myConnect);
            myCommand.CommandType = CommandType.Text;
            try
            {
                myConnect.Open();
                object maxId = myCommand.ExecuteScalar();
                return maxId == DBNull.Value ? 0 : (int)maxId;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);

                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }

        }
        #endregion
        #region [ Lay du lieu  ]
        /// <summary>
        /// Fills a new DataTable from the SelectAll_Key procedure. The connection is opened before
        /// Fill, so the adapter leaves it open and finally closes it.
        /// </summary>
        public DataTable getDataTable_My_Key()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_SelectAll_Key, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                myConnect.Open();
                adapter.Fill(dt);
                return dt;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);

                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        public DataTable getDataTable_Time(string strWhere)
        {
            try
            {
                // strWhere is appended right after the table name with no space or WHERE, so it
                // must bring its own. For example, " WHERE Hidden = 0" gives SELECT * FROM
                // tbSYS_LogErr WHERE Hidden = 0 Order By Time_Sort DESC,Id Desc, and an empty
                // string returns every row, newest first.
                sSQL = "SELECT * FROM " + TABLE_NAME + strWhere + " Order By Time_Sort DESC,Id Desc";
                return getDataTable_SQL_pro(sSQL);
            }
            catch (SqlException)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds WHERE and Order By itself: ("Hidden = 0", "Id DESC") builds SELECT * FROM
        /// tbSYS_LogErr WHERE Hidden = 0 Order By Id DESC, and a blank or whitespace argument drops
        /// that clause. A null argument throws NullReferenceException from Trim, which the
        /// SqlException catch does not take.
        /// </summary>
        public DataTable getDataTable_Where(string strWhere, string FieldSort)
        {
            try
            {
                if (FieldSort.Trim().Length == 0) FieldSort = ""; else FieldSort = " Order By " + FieldSort;
                if (strWhere.Trim().Length == 0) strWhere = ""; else strWhere = (" WHERE " + strWhere);
                sSQL = "SELECT * FROM " + TABLE_NAME + strWhere + FieldSort;
                return getDataTable_SQL_pro(sSQL);
            }
            catch (SqlException)
            {
                return null;
            }
        }


        public DataTable getDataTable_SQL_pro(string sSQL)
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand("st_processSQL", myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            DataTable dt = new DataTable();
            try
            {
                myCommand.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
                SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                myConnect.Open();
                adapter.Fill(dt);
                return dt;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                throw ex;
            }
            finally
            {
                if (dt != null) dt.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }


        /// <summary>
        /// Reads through the SelectAll procedure. The adapter and table are built before the try,
        /// so they exist even when Open throws.
        /// </summary>
        public DataTable getDataTable_My()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_SelectAll, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
            DataTable dt = new DataTable();
            try
            {
                myConnect.Open();
                adapter.Fill(dt);
                return dt;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                throw ex;
            }
            finally
            {
                if (dt != null) dt.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }
        /// <summary>
        /// Passes the Hidden flag as a bit to st_SYS_LogErr_SelectAll_Hidden. Unlike the other
        /// readers, it also disposes the adapter in finally.
        /// </summary>
        public DataTable getDataTable_Hidden(bool Hidden)
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand("st_SYS_LogErr_SelectAll_Hidden", myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Parameters.Add("@Hidden", SqlDbType.Bit).Value = Hidden;
            SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
            DataTable dt = new DataTable();
            try
            {
                myConnect.Open();
                adapter.Fill(dt);
                return dt;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                throw ex;
            }
            finally
            {
                if (adapter != null) adapter.Dispose();
                if (dt != null) dt.Dispose();
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }
        /// <summary>
        /// Overload keyed by its argument rather than by Id or Id_find. The parameter is added
        /// after Open, which works because parameters are read only when Fill executes the command.
        /// </summary>
        public DataTable getDataTable_My(int key_Id)
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_SelectByID, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                myConnect.Open();
                myCommand.Parameters.Add("@Id", SqlDbType.Int).Value = key_Id;
                SqlDataAdapter adapter = new SqlDataAdapter(myCommand);
                DataTable dt = new DataTable();
                adapter.Fill(dt);
                return dt;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        #endregion
        /// <summary>
        /// Runs any statement through st_processSQL without reading a result set, returning true or
        /// throwing. Unlike the other methods, it does not log the SqlException; Log_DB.Detete_ALL
        /// uses it for TRUNCATE.
        /// </summary>
        public bool doSQL(string sSQL)
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand("st_processSQL", myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            myCommand.Parameters.Add("@sSQL", SqlDbType.NVarChar).Value = sSQL;
            try
            {
                myConnect.Open();
                myCommand.ExecuteNonQuery();
                return true;
            }
            catch (SqlException ex)
            {
                throw ex;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }
        #region [ XLC ]


        /// <summary>
        /// Sends the current Time_Sort, NameClass, Description and Hidden values to the insert
        /// procedure; Id and Id_find are not sent. Returns 1 on success and -1 after logging a
        /// SqlException, while other exceptions, such as one from AccessDB, propagate.
        /// </summary>
        public int doInsert()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_Insert, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                // Year 1 marks an unset DateTime, such as default or MinValue, which SQL Server's
                // datetime type cannot hold, so it is sent as NULL.
                if (Time_Sort.Year == 1) myCommand.Parameters.Add("@Time_Sort", SqlDbType.DateTime).Value = System.DBNull.Value; else myCommand.Parameters.Add("@Time_Sort", SqlDbType.DateTime).Value = Time_Sort;
                myCommand.Parameters.Add("@NameClass", SqlDbType.NVarChar).Value = NameClass;
                myCommand.Parameters.Add("@Description", SqlDbType.NVarChar).Value = Description;
                myCommand.Parameters.Add("@Hidden", SqlDbType.Bit).Value = Hidden;
                myConnect.Open();
                myCommand.ExecuteNonQuery();
                return 1;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                return -1;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        /// <summary>
        /// Updates the row chosen by Id_find with Time_Sort, NameClass and Description and returns
        /// 1 or -1 as doInsert does; Hidden is not sent, so changing it needs doUpdateHidden.
        /// </summary>
        public int doUpdate()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_Update, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                myConnect.Open();
                myCommand.Parameters.Add("@Id_find", SqlDbType.Int).Value = Id_find;
                if (Time_Sort.Year == 1) myCommand.Parameters.Add("@Time_Sort", SqlDbType.DateTime).Value = System.DBNull.Value; else myCommand.Parameters.Add("@Time_Sort", SqlDbType.DateTime).Value = Time_Sort;
                myCommand.Parameters.Add("@NameClass", SqlDbType.NVarChar).Value = NameClass;
                myCommand.Parameters.Add("@Description", SqlDbType.NVarChar).Value = Description;
                myCommand.ExecuteNonQuery();
                return 1;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                return -1;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        public int doUpdateHidden()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_Update_Hidden, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                // Id_find goes in the parameter named @Id; setting Id instead leaves 0 here.
                myCommand.Parameters.Add("@Id", SqlDbType.Int).Value = Id_find;
                myCommand.Parameters.Add("@Hidden", SqlDbType.Bit).Value = Hidden;
                myConnect.Open();
                myCommand.ExecuteNonQuery();
                return 1;
            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                return -1;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        public int doDelete()
        {
            SqlConnection myConnect = new AccessDB().Conn;
            SqlCommand myCommand = new SqlCommand(st_SYS_LogErr_Delete, myConnect);
            myCommand.CommandType = CommandType.StoredProcedure;
            try
            {
                // Deletes by Id_find sent as @Id, with the same 1 or -1 return as the other write
                // methods.
                myCommand.Parameters.Add("@Id", SqlDbType.Int).Value = Id_find;
                myConnect.Open();
                myCommand.ExecuteNonQuery();
                return 1;

            }
            catch (SqlException ex)
            {
                Log_DB clsLogErr = new Log_DB();
                clsLogErr.setLog(TABLE_NAME, ex.Message);
                return -1;
            }
            finally
            {
                if (myCommand != null) myCommand.Dispose();
                if (myConnect != null) myConnect.Close();

            }
        }

        #endregion
    }
}
