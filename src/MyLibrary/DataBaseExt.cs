using System;
using System.Data;
using System.Data.SqlClient;

namespace MyLibrary
{
    /// <summary>
    /// 資料庫存取
    /// </summary>
    public static class DataBaseExt
    {
        /// <summary>
        /// 組合SQL語法：select、where、order 皆空白時為原語法，否則以原語法為子查詢
        /// </summary>
        public static String SelectExtension(String sql, String select, String where, String order)
        {
            if (String.IsNullOrEmpty(select) && String.IsNullOrEmpty(where) && String.IsNullOrEmpty(order))
            {
                return sql;
            }
            String mySQL = "select " + (String.IsNullOrEmpty(select) ? "*" : select) + " from (" + sql + ") T";
            if (!String.IsNullOrEmpty(where))
            {
                mySQL += " where " + where;
            }
            if (!String.IsNullOrEmpty(order))
            {
                mySQL += " order by " + order;
            }
            return mySQL;
        }

        /// <summary>
        /// 以 SqlDbConnStr 連線執行查詢，傳回資料表
        /// </summary>
        public static DataTable SelectQueryData(String sql, SqlParameter[] paras)
        {
            DataTable myTable = new DataTable();
            using (SqlConnection myConnection = new SqlConnection(ConfigExt.GetConnectionString("SqlDbConnStr")))
            using (SqlCommand myCommand = new SqlCommand(sql, myConnection))
            {
                myCommand.Parameters.AddRange(paras);
                using (SqlDataAdapter myAdapter = new SqlDataAdapter(myCommand))
                {
                    myAdapter.Fill(myTable);
                }
            }
            return myTable;
        }
    }
}
