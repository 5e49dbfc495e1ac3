using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using UI.FlowWebService.Web;
using Xunit;

// One test at a time: Mono loads its configuration without a lock, and PostTo changes it.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class PostTests
    {
        private readonly FlowWebService myService = new FlowWebService();

        static PostTests()
        {
            // Else Mono's System.Web, on its first encoding, turns the config to web.config, losing the test host's App.config.
            System.Web.Util.HttpEncoder.Current = new System.Web.Util.HttpEncoder();
        }

        [Fact]
        public void Post_StartsTheFlowAndLogsTheReply()
        {
            String[] myResult = myService.Post("U001", "secret", "請修流程", "A114001", "summary");
            Assert.Equal(new[] { "0", "Flow 請修流程 started for form A114001" }, myResult);
            DataRow myLog = MyLibrary.DataBaseExt.SelectQueryData("select top 1 * from WSProcessCommit_Log order by ID desc", new SqlParameter[0]).Rows[0];
            Assert.Equal("U001(Post)", myLog["Account"]);
            Assert.Equal("********", myLog["Password"]);
            Assert.Contains("<string xmlns=\"http://tempuri.org/\">[{\"Success\":\"true\"", (String)myLog["JsonData"]);
            // & = + % in a field
            Assert.Equal("0", myService.Post("U001", "&se=c+r%t", "請修流程", "A114001", "summary")[0]);
        }

        [Fact]
        public void Post_NamesTheMissingField()
        {
            Assert.Equal(new[] { "-1", "Missing field: formNo" }, myService.Post("U001", "secret", "請修流程", "", "summary"));
        }

        [Fact]
        public void Post_ReadsElementRepliesAndTakesOnlyLowercaseTrue()
        {
            using (Listen("<?xml version=\"1.0\"?><r><PostResult><Success>True</Success><Message>done</Message></PostResult></r>"))
            {
                Assert.Equal(new[] { "-1", "done" }, PostTo("http://127.0.0.1:8081"));
            }
        }

        [Fact]
        public void Post_TurnsAnErrorIntoMinusOneAndClosesTheReply()
        {
            // A reply left open holds a connection: the third Post would time out.
            using (Listen("<r><<" + new String('x', 100000)))
            {
                for (int i = 0; i < 3; i++)
                {
                    String[] myResult = PostTo("http://127.0.0.1:8081");
                    Assert.Equal("-1", myResult[0]);
                    Assert.StartsWith("Name cannot", myResult[1]);
                }
            }
        }

        // Answers each request on 127.0.0.1:8081 with reply.
        private static HttpListener Listen(String reply)
        {
            HttpListener myListener = new HttpListener();
            myListener.Prefixes.Add("http://127.0.0.1:8081/");
            myListener.Start();
            Byte[] myReply = Encoding.UTF8.GetBytes(reply);
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext myContext = myListener.GetContext();
                    myContext.Response.OutputStream.Write(myReply, 0, myReply.Length);
                    myContext.Response.Close();
                }
            });
            return myListener;
        }

        // Posts with FlowWebServiceUrl set to url in the loaded appSettings (Mono's configuration system), then puts it back.
        private String[] PostTo(String url)
        {
            Object mySystem = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            KeyValueConfigurationElement mySetting = ((Configuration)mySystem.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(mySystem)).AppSettings.Settings["FlowWebServiceUrl"];
            String myUrl = mySetting.Value;
            mySetting.Value = url;
            try
            {
                return myService.Post("U001", "secret", "請修流程", "A114001", "summary");
            }
            finally
            {
                mySetting.Value = myUrl;
            }
        }
    }
}
