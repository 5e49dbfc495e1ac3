using System;
using System.Data;
using UI.FlowWebService.Web;
using Xunit;

namespace Tests
{
    public class DataTests
    {
        private readonly FlowWebService myService = new FlowWebService();

        [Fact]
        public void GetHistoryListData_NamesWhoHandledEachStep()
        {
            DataTable myTable = myService.GetHistoryListData(114, 1, 1);
            Assert.Equal(1, myTable.Rows.Count);
            DataRow myRow = myTable.Rows[0];
            Assert.Equal("A114001-1", myRow["表單編號"]);
            Assert.Equal("王小明", myRow["承辦人"]);
            // the newer of two 部門主管 rows
            Assert.Equal("李大華", myRow["單位主管"]);
            // no user matches: the raw HandleAccount
            Assert.Equal("X999", myRow["主計室"]);
            // no row matches
            Assert.Equal("", myRow["秘書室"]);
            Assert.Equal("陳美玲", myRow["決行"]);
        }

        [Theory]
        [InlineData("", 3)]
        [InlineData("U002", 1)]
        [InlineData("nobody", 0)]
        public void GetBPMUsersData_FiltersByAccount(String account, Int32 count)
        {
            Assert.Equal(count, myService.GetBPMUsersData(account).Rows.Count);
        }
    }
}
