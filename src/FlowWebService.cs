/*
 * Sends a sign-off flow request to the remote service named by the FlowWebServiceUrl setting, and
 * reads approval and user data from SQL Server through a shared database helper. Post form-encodes
 * the caller's fields and posts them. It parses the XML reply into a two-slot status/message array
 * and passes either the raw reply or the exception text to Write_Log, which inserts one row into
 * WSProcessCommit_Log with the password masked. GetHistoryListData runs the query built by
 * SelectAnySQL, and GetBPMUsersData reads users from a table-valued function, optionally filtered
 * by account.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Net;
using System.IO;
using System.Xml;
using System.Web.Services;
using System.Data;

#region TransactionScope

using System.Transactions;

#endregion

namespace UI.FlowWebService.Web
{
    /// <summary>
    /// Holds no fields, so every call builds its own request, connection and result, and calls
    /// share no state.
    /// </summary>
    public class FlowWebService
    {
        /// <summary>
        /// 啟動/送出流程
        /// </summary>
        /// <param name="account">簽核人AD帳號</param>
        /// <param name="password">簽核人AD密碼</param>
        /// <param name="proccessName">流程名稱(新增後，簽核流程會自動送出，須搭配BPMHistoryList檢核)</param>
        /// <param name="formNo">表單編號</param>
        /// <param name="summary">案件摘要</param>        
        /// <returns>string[] sReturn[0]:0為成功；-1為失敗；sReturn[1]:回傳訊息 </returns>
        public String[] Post(String account, String password, String proccessName, String formNo, String summary)
        {
            //'建立一個Web訪問對象
            HttpWebRequest myReq;
            //宣告一個HttpWebResponse響應對象
            HttpWebResponse HttpWResp = null;
            // Slot 0 ends as "0" or "-1" and slot 1 as the message; a slot stays null when the
            // reply never sets it, for example a reply with Success but no Message.
            string[] sReturn = new string[2];

            try
            {
                // If the key is missing, null plus "/Post" gives the relative "/Post", which
                // WebRequest.Create rejects, so the catch returns -1.
                string strURI = System.Configuration.ConfigurationSettings.AppSettings["FlowWebServiceUrl"] + "/Post";
                myReq = (HttpWebRequest)WebRequest.Create(strURI);
                myReq.ContentType = "application/x-www-form-urlencoded";
                myReq.Method = "POST";
                // Timeout is in milliseconds, so 10 * 1000 allows ten seconds for obtaining the
                // request stream and the response.
                myReq.Timeout = 10 * 1000;
                //Setting the values of our POST Data
                string strParameters = "account=" + HttpUtility.UrlEncode(account) + "&password=" + HttpUtility.UrlEncode(password) + "&processName=" + HttpUtility.UrlEncode(proccessName) + "&formNo=" + HttpUtility.UrlEncode(formNo) + "&summary=" + HttpUtility.UrlEncode(summary);
                // Written without the preamble a StreamWriter adds for a UTF-8 Default (Mono's),
                // beyond ContentLength.
                myReq.ContentLength = System.Text.Encoding.Default.GetByteCount(strParameters);
                //Opening the Stream to write our POST Data, and writing our POST Data to the stream
                Stream myRequestStream = myReq.GetRequestStream();
                // Count and bytes come from the same encoding, so the bytes written match
                // ContentLength exactly.
                myRequestStream.Write(System.Text.Encoding.Default.GetBytes(strParameters), 0, (int)myReq.ContentLength);
                myRequestStream.Close();
                // A non-success HTTP status throws a WebException here, which the catch turns into
                // -1 with its message.
                HttpWResp = (HttpWebResponse)myReq.GetResponse();
                // The reply is decoded as UTF-8, independent of the encoding used for the request
                // body.
                StreamReader sr = new StreamReader(HttpWResp.GetResponseStream(), System.Text.Encoding.UTF8);


                XmlDocument XmlDoc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the reply
                // refers to.
                XmlDoc.XmlResolver = null;
                XmlDoc.Load(sr);

                // The parsed reply is re-serialized and logged before any field is read, so
                // replies of an unexpected shape are still recorded.
                System.IO.StringWriter sw = new System.IO.StringWriter();
                XmlTextWriter xw = new XmlTextWriter(sw);
                XmlDoc.WriteTo(xw);
                string data = sw.ToString();
                Write_Log(account + "(Post)", password, data);

                // Index 0 is expected to be the XML declaration and index 1 the document element.
                // For a reply like <?xml ...?><string>[...]</string>, root is the text node inside
                // string. A reply without a declaration has no node at index 1, the access fails,
                // and the catch returns -1.
                XmlNode root = XmlDoc.ChildNodes[1].FirstChild;
                // Text counts as a child node, so an element root that wraps only text also enters
                // this branch; its child is named "#text", no case matches, and both slots stay
                // null.
                if (root.HasChildNodes==true)
                {
                    for (int i = 0; i <= root.ChildNodes.Count - 1; i++)
                    {
                        // Names are matched exactly, other children are skipped, and a repeated
                        // name overwrites the earlier value.
                        switch (root.ChildNodes[i].Name)
                        {
                            case "Success":
                                // Only the exact lowercase text "true" counts as success; "True"
                                // or "1" yields -1.
                                if (root.ChildNodes[i].InnerText == "true")
                                {
                                    sReturn[0] = "0";
                                }
                                else
                                {
                                    sReturn[0] = "-1";
                                }
                                break;
                            case "Message":
                                sReturn[1] = root.ChildNodes[i].InnerText;
                                break;
                        }
                    }
                }
                else
                {
                    // This branch is used when the node has no child elements. Its text must be a
                    // JSON array of objects, for example [{"Success":"true","Message":"ok"}]. Only
                    // the first row is read, and an empty array leaves both slots of sReturn null.
                    DataTable dt = Newtonsoft.Json.JsonConvert.DeserializeObject<DataTable>(root.InnerText);
                    if (dt.Rows.Count > 0)
                    {
                        // A row without a Success or Message column throws, which the catch
                        // reports as -1.
                        if (dt.Rows[0]["Success"].ToString() == "true")
                        {
                            sReturn[0] = "0";
                        }
                        else
                        {
                            sReturn[0] = "-1";
                        }
                        sReturn[1] = dt.Rows[0]["Message"].ToString();
                    }
                }
                // When an exception occurs this line is skipped; the finally still closes the
                // response, which also closes its stream.
                sr.Close();
            }
            catch (Exception ex)
            {
                // Every exception becomes sReturn[0] = "-1" with the exception text in sReturn[1],
                // so callers never see a throw from Post.
                sReturn[0] = "-1";
                sReturn[1] = ex.Message;
                // The exception text is logged in place of reply data, under the same account
                // suffix.
                Write_Log(account + "(Post)", password, ex.Message);
            }
            finally
            {
                // HttpWResp is still null when the failure happens before a response arrives,
                // which is why the null-conditional is needed.
                HttpWResp?.Close();
            }
            return sReturn;
        }

        #region Write_Log

        /// <summary>
        /// Inserts one audit row of the send time, data, account and masked password inside a
        /// transaction scope.
        /// </summary>
        private void Write_Log(String Account, String Password, String Data)
        {

            #region TransactionScope

            // A connection opened inside this scope enlists in it, so the insert commits only if
            // Complete runs before the scope is disposed.
            using (TransactionScope myTranScope = new TransactionScope())
            {

                #endregion TransactionScope

                String myConnectionString = MyLibrary.ConfigExt.GetConnectionString("SqlDbConnStr");

                System.Data.SqlClient.SqlConnection myConnection = new System.Data.SqlClient.SqlConnection(myConnectionString);
                String mySQl = " INSERT INTO WSProcessCommit_Log (SendDateTime, JsonData, Account, Password ) "
                             + " VALUES ( @parSendDateTime, @parJsonData, @parAccount, @parPassword) ";

                // Stored as local time in text form: four-digit year, month, day, then 24-hour
                // time.
                String tmpSendDateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");

                System.Data.SqlClient.SqlCommand myCommand = new System.Data.SqlClient.SqlCommand(mySQl, myConnection);


                myCommand.Parameters.AddWithValue("@parSendDateTime", tmpSendDateTime);
                myCommand.Parameters.AddWithValue("@parJsonData", Data);

                myCommand.Parameters.AddWithValue("@parAccount", Account);
                // The table receives either an empty string or a fixed mask, never the password
                // itself.
                myCommand.Parameters.AddWithValue("@parPassword", String.IsNullOrEmpty(Password) ? "" : "********");

                // A failed open or insert is caught and ignored, so Complete is skipped, the scope
                // rolls the work back, and no error reaches Post.
                try
                {
                    myConnection.Open();
                    myCommand.ExecuteNonQuery();

                    #region TransactionScope

                    myTranScope.Complete();
                    #endregion TransactionScope
                }
                catch (Exception ex)
                {

                }
                finally
                {
                    myCommand.Dispose();
                    myConnection.Close();
                    myConnection.Dispose();
                }
                #region TransactionScope

            }

            #endregion TransactionScope
        }
        #endregion Write_Log

        #region SQL    

        /// <summary>
        ///  傳送SQL語法
        /// </summary>
        protected string SelectAnySQL(string pSELECT, string pWHERE, string pORDER)
        {

            // Builds one row for a case identified by @acmYear, @acmNo and @acmNo1. The form
            // number appends '-' and acmNo1 when acmNo1 is nonzero, so acmWordNum 'A12' with
            // acmNo1 2 gives 'A12-2', and 0 gives 'A12'. Applicant, extension and unit prefer the
            // actMain1 row over actMain. Each approver column takes the most recent BPMHistoryList
            // row whose NodeName matches its pattern, showing the user name, else HandleAccount,
            // else ''. The last column uses the latest row flagged HandleEndFlag '1'.
            String mySQL = @"
select M.acmWordNum+(CASE WHEN ISNULL(M1.acmNo1,0)!=0 THEN '-'+LTRIM(ISNULL(M1.acmNo1,0)) ELSE '' END) as 表單編號 
,M.acmWorkUnitNo
       ,ISNULL(M1.acmWorkUserNo,M.acmWorkUserNo) as 申請人
    ,ISNULL(M1.acmExt,M.acmExt) as 分機號碼
    , CN.dptName as 請修單位 
       ,ISNULL((select top 1 ISNULL(U.usrname,T.HandleAccount) from BPMHistoryList T 
      left join sysbaseuser U ON T.HandleAccount=U.paycode  
      where T.acmyear=M.acmYear and T.acmWordNum=M.acmWordNum and T.acmNo1=@acmNo1 and NodeName like '%承辦人員(正式人員)%'
         --and U.depCode=M.acmWorkUnitNo 
         order by HandleDate desc),'') as 承辦人
       ,ISNULL((select top 1 ISNULL(U.usrname,T.HandleAccount) from BPMHistoryList T 
      left join sysbaseuser U ON T.HandleAccount=U.paycode 
   -- BPMHistoryList.NodeName將[%部門主管(決行)%],改為抓[%部門主管%] IN 105/09/30
      where T.acmyear=M.acmYear and T.acmWordNum=M.acmWordNum and T.acmNo1=@acmNo1 and NodeName like '%部門主管%'
   --and U.depCode=M.acmWorkUnitNo
         order by HandleDate desc),'') as 單位主管
        ,ISNULL((select top 1 ISNULL(U.usrname,T.HandleAccount) from BPMHistoryList T 
      left join sysbaseuser U ON T.HandleAccount=U.paycode
    -- [秘書] 改為 [秘書室主任] in 106/01/24
      where T.acmyear=M.acmYear and T.acmWordNum=M.acmWordNum and T.acmNo1=@acmNo1 and NodeName like '%秘書室主任%'
         order by HandleDate desc),'') as 秘書室
       ,ISNULL((select top 1 ISNULL(U.usrname,T.HandleAccount) from BPMHistoryList T 
      left join sysbaseuser U ON T.HandleAccount=U.paycode
      where T.acmyear=M.acmYear and T.acmWordNum=M.acmWordNum and T.acmNo1=@acmNo1 and NodeName like '%主計%'
         order by HandleDate desc),'') as 主計室
       ,ISNULL((select top 1 ISNULL(U.usrname,T.HandleAccount) from BPMHistoryList T 
      left join sysbaseuser U ON T.HandleAccount=U.paycode
      where T.acmyear=M.acmYear and T.acmWordNum=M.acmWordNum and T.acmNo1=@acmNo1 and ISNULL(HandleEndFlag,'0')='1'
         order by HandleDate desc),'') as 決行      
from actMain M 
LEFT JOIN actMain1 M1 ON M.acmYear=M1.acmYear 
and M.acmNo=M1.acmNo and M1.acmNo1=@acmNo1 
--LEFT JOIN BPMHistoryList BH ON BH.acmYear=M.acmYear
--and BH.acmWordNum=M.acmWordNum and BH.acmNo1=@acmNo1

left join codDepartName CN ON ISNULL(M1.acmWorkUnitNo,M.acmWorkUnitNo)=CN.dptCode 
where M.acmYear=@acmYear 
and M.acmNo=@acmNo

";

            // The three caller-supplied clauses and the base query are handed to the helper
            // together.
            return MyLibrary.DataBaseExt.SelectExtension(mySQL, pSELECT, pWHERE, pORDER);

        }

        ///<summary>
        /// 取得簽核進度資料
        /// </summary>
        public System.Data.DataTable GetHistoryListData(int tmpacmYear, int tmpacmNo, int tmpacmNo1)
        {
            // Empty select, where and order strings leave the base query's own clauses in use.
            String mySQL = SelectAnySQL("", "", "");
            // Parameter names must match the @acmYear, @acmNo and @acmNo1 placeholders in the
            // query built by SelectAnySQL.
            System.Data.SqlClient.SqlParameter[] mySQL_Paras = new System.Data.SqlClient.SqlParameter[]
            {
                    new System.Data.SqlClient.SqlParameter("@acmYear", tmpacmYear)
                    ,new System.Data.SqlClient.SqlParameter("@acmNo", tmpacmNo)
                                                     ,new System.Data.SqlClient.SqlParameter("@acmNo1", tmpacmNo1)
            };

            System.Data.DataTable dt = MyLibrary.DataBaseExt.SelectQueryData(mySQL, mySQL_Paras);
            return dt;
        }
        #endregion SQL
        #region 取得EIP使用者資料
        ///<summary>
        /// 取得EIP使用者資料
        /// Account:使用者帳號
        /// </summary>
        public System.Data.DataTable GetBPMUsersData(String Account = "")
        {
            String mySQL = "";
            if (String.IsNullOrEmpty(Account))
            {
                // The literal null asks the function for all users; the @Account parameter below
                // is still added but is not referenced by this text.
                mySQL = @"select * from [fn_GetBPMvw_OfficialUsersDT](null) ";
            }
            else
            {
                mySQL = " select * from [fn_GetBPMvw_OfficialUsersDT](@Account) ";
            }

            System.Data.SqlClient.SqlParameter[] mySQL_Paras = new System.Data.SqlClient.SqlParameter[]
            {
                    new System.Data.SqlClient.SqlParameter("@Account", (object)Account ?? DBNull.Value)
            };


            System.Data.DataTable dt = MyLibrary.DataBaseExt.SelectQueryData(mySQL, mySQL_Paras);
            return dt;
        }
        #endregion
    }
}
