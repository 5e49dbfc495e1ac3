using System;
using System.Configuration;

namespace MyLibrary
{
    /// <summary>
    /// 設定檔存取
    /// </summary>
    public static class ConfigExt
    {
        /// <summary>
        /// 取得設定檔 connectionStrings 中指定名稱的連線字串
        /// </summary>
        public static String GetConnectionString(String name)
        {
            return ConfigurationManager.ConnectionStrings[name].ConnectionString;
        }
    }
}
