using System;
using System.Data;
using Library.Business;
using MyLog;

// dotnet run --project examples/Example -- "<connection string>" "first error" "second error"
AccessDB.ConnectionString = args[0];
for (int i = 1; i < args.Length; i++)
{
    new Log_DB().setLog("Example", args[i]);
}
foreach (DataRow row in new Cls_SYS_LogErr().getDataTable_My().Rows)
{
    Console.WriteLine(row["Id"] + " | " + row["Time_Sort"] + " | " + row["NameClass"] + " | " + row["Description"]);
}
