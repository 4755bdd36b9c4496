/*
 * Writes one error entry into tbSYS_LogErr through Cls_SYS_LogErr, and empties that table first
 * once it holds more than 50 rows with Hidden false.
 */
using System;
using Library.Business;
namespace MyLog
{
    public class Log_DB
    {
        // set while setLog runs, so that its own failed calls, which log through setLog, don't call it again without end
        [ThreadStatic]
        private static bool _inSetLog;
        public void setLog(string _NameClass, string _Desc)
        {
            if (_inSetLog) return;
            try
            {
                _inSetLog = true;
                Cls_SYS_LogErr clsErr = new Cls_SYS_LogErr();
                // A count above 50, such as 51, truncates the whole table, hidden rows included,
                // before the new entry is inserted.
                if (clsErr.countRows(false) > 50)
                {
                    Detete_ALL();
                }
                clsErr.Time_Sort = DateTime.Now;
                clsErr.NameClass = _NameClass;
                clsErr.Description = _Desc;
                clsErr.doInsert();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                _inSetLog = false;
            }

        }
        public void Detete_ALL()
        {
            try
            {
                Cls_SYS_LogErr clsErr = new Cls_SYS_LogErr();
                clsErr.doSQL("TRUNCATE TABLE tbSYS_LogErr");
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

    }
}
