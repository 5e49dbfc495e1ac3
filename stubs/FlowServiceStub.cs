// Stand-in for the BPM flow service: answers POST .../Post on 127.0.0.1:8080 as its ASMX web method does. Directory sign-in is not rebuilt: any non-empty password is taken.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Web;

public static class FlowServiceStub
{
    /// <summary>
    /// Listens on 127.0.0.1:8080; a request that fails is dropped.
    /// </summary>
    public static void Start()
    {
        HttpListener myListener = new HttpListener();
        myListener.Prefixes.Add("http://127.0.0.1:8080/");
        myListener.Start();
        new Thread(() =>
        {
            while (true)
            {
                HttpListenerContext myContext = myListener.GetContext();
                try
                {
                    Answer(myContext);
                }
                catch (Exception)
                {
                    myContext.Response.Abort();
                }
            }
        }).Start();
    }

    // Starts the flow when account, password, processName and formNo are all given; the reply is a JSON array in <string>
    private static void Answer(HttpListenerContext context)
    {
        NameValueCollection myForm = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
        String myMissing = new[] { "account", "password", "processName", "formNo" }.FirstOrDefault(f => String.IsNullOrEmpty(myForm[f]));
        String myMessage = myMissing == null ? "Flow " + myForm["processName"] + " started for form " + myForm["formNo"] : "Missing field: " + myMissing;
        // The default JSON encoder escapes < > & too, so the array stands in XML as it is.
        String myJson = JsonSerializer.Serialize(new[] { new { Success = myMissing == null ? "true" : "false", Message = myMessage } });
        Byte[] myReply = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<string xmlns=\"http://tempuri.org/\">" + myJson + "</string>");
        context.Response.ContentType = "text/xml; charset=utf-8";
        context.Response.OutputStream.Write(myReply);
        context.Response.Close();
    }
}
