using System;
using System.Data;
using UI.FlowWebService.Web;

namespace Example
{
    /// <summary>
    /// Runs the library's three jobs: post, history and users.
    /// </summary>
    public static class Program
    {
        public static void Main(String[] args)
        {
            FlowWebService myService = new FlowWebService();
            String myCommand = args.Length > 0 ? args[0] : "";
            if (myCommand == "post" && args.Length == 6)
            {
                String[] myResult = myService.Post(args[1], args[2], args[3], args[4], args[5]);
                Console.WriteLine(myResult[0]);
                Console.WriteLine(myResult[1]);
            }
            else if (myCommand == "history" && args.Length == 4)
            {
                Print(myService.GetHistoryListData(Int32.Parse(args[1]), Int32.Parse(args[2]), Int32.Parse(args[3])));
            }
            else if (myCommand == "users" && args.Length <= 2)
            {
                Print(myService.GetBPMUsersData(args.Length == 2 ? args[1] : ""));
            }
            else
            {
                Console.WriteLine("usage: post <account> <password> <processName> <formNo> <summary> | history <year> <no> <no1> | users [account]");
            }
        }

        /// <summary>
        /// Each row, a line a column: name and value.
        /// </summary>
        private static void Print(DataTable table)
        {
            foreach (DataRow myRow in table.Rows)
            {
                foreach (DataColumn myColumn in table.Columns)
                {
                    Console.WriteLine(myColumn.ColumnName + ": " + myRow[myColumn]);
                }
                Console.WriteLine();
            }
        }
    }
}
