/*
 * Attaches a SQL Server database that ships with a web application during setup, then points the
 * site at that database and adds shortcuts to it. Install reads file names from an embedded
 * resourceList.xml and takes the install folder, server, user, password and database name from
 * Context.Parameters. It attaches the .mdf and .ldf from App_Data through a connection to master.
 * Next it rewrites the matching connectionString in Web.config to point at the new database, and
 * only after that encrypts the section, because the rewrite needs the plain add elements. Last it
 * creates Start menu and desktop shortcuts to the home page; any failure is shown in a message box
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data.Common;
using System.Data.SqlClient;
using System.Xml;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;

namespace InstallDB
{
    /// <summary>
    /// RunInstaller(true) lets installutil and setup custom actions find this class and call
    /// Install, with Context.Parameters filled from their command line or custom action data.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerDB : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Created in InitializeComponent and released by Dispose(true); nothing in this class adds
        /// components to it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        public InstallerDB()
        {
            InitializeComponent();
        }
        #region Component Designer generated code

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }

        /// <summary>
        /// 执行安装任务，需要进行数据库附加的设置写在这里
        /// </summary>
        /// <param name="stateSaver">System.Collections.IDictionary添加新的状态信息</param>       
       
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // The base implementation runs before any of the database or file work below.
            base.Install(stateSaver);
            try
            {
                #region 读取要写入资源的位置信息 MDF、图标、默认首页地址等 

                //获得装配集的Resources里嵌入的资源列表文件
                System.IO.Stream resourceListStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("InstallDB.resourceList.xml");

                // The resource name must match the embedded manifest name exactly, including the
                // InstallDB namespace prefix.
                XmlDocument xmlDoc = new XmlDocument();
                // The using block disposes the resource stream as soon as the XML has been loaded.
                using (resourceListStream)
                    xmlDoc.Load(resourceListStream);

                string MDF_SQLFILE = "";
                string LDF_SQLFILE = "";
                string ICO_FILENAME = "";
                string HOMEPAGE_FILENAME = "";

                if (xmlDoc != null)
                {
                    // Each of the four lookups expects a File element with a name attribute; a
                    // missing node or attribute gives null, so a NullReferenceException is thrown
                    // and then reported by the catch below.
                    MDF_SQLFILE = xmlDoc.SelectSingleNode("configroot/Files/MDF/File").Attributes["name"].Value;
                    LDF_SQLFILE = xmlDoc.SelectSingleNode("configroot/Files/LDF/File").Attributes["name"].Value;
                    ICO_FILENAME = xmlDoc.SelectSingleNode("configroot/Files/图标ICO名/File").Attributes["name"].Value;
                    HOMEPAGE_FILENAME = xmlDoc.SelectSingleNode("configroot/Files/默认首页/File").Attributes["name"].Value;
                }
                else
                {
                    throw new InstallException("没有找到指定数据库文件位置的xml!");
                }
                #endregion

                #region 获取{InstallCommonContextParameters}部分 【targetdir】安装目录、【dbname】数据库名；扩展：服务器名、用户名、密码


                // targetdir is expected to end in a backslash, because the paths below append
                // names to it by plain concatenation.
                string targetDir = Context.Parameters["targetdir"].ToString();  //获得{InstallCommonContextParameters}安装目录
                // Remove deletes the single character at the last backslash, e.g.
                // "C:\inetpub\wwwroot\WebTest\" becomes "C:\inetpub\wwwroot\WebTest"; with no
                // backslash LastIndexOf gives -1 and Remove throws. This trimmed form is what the
                // encryption step receives.
                string targetWithoutLastslash = targetDir.Remove(targetDir.LastIndexOf("\\"), 1);  //安装目录地址去掉结尾的斜杠/

                // For "C:\inetpub\wwwroot\WebTest\" this gives "WebTest", which becomes both the
                // shortcut name and the URL segment.
                string webDirName = GetWebDir(targetDir); //获取虚拟目录名称，默认安装到某个服务器的wwwroot文件夹下，这个名称就是虚拟目录名称

                // Relies on the trailing backslash: "C:\inetpub\wwwroot\WebTest\" + "App_Data\" +
                // "Data.mdf" gives "C:\inetpub\wwwroot\WebTest\App_Data\Data.mdf".
                string strMdf = targetDir + @"App_Data\" + MDF_SQLFILE;
                string strLdf = targetDir + @"App_Data\" + LDF_SQLFILE;

                // Path.Combine works whether or not targetDir ends in a separator.
                string icoPath = Path.Combine(targetDir, ICO_FILENAME);    //图标路径

                string dataName = Context.Parameters["dbname"].ToString();  //获得数据库名

                #endregion

                #region 根据mdf和ldf生成数据库

                //生成sql语句（EXEC sp_attach_db @dbname = 'CRMTest',@filename1 = 'd:\CRMTest2014_Data.mdf',@filename2='d:\CRMTest2014_Log.ldf'）
                string attachDbSQLStr = GetAttachDbSQLStr("dbname", strMdf, strLdf);

                //生成sql语句用到的连接字符串
                string connectionstring = GetSqlConnectionStrDBMaster("server", "user", "pwd");

                //连接数据库，用sql语句生成数据库
                ExecuteSql(connectionstring, attachDbSQLStr);

                //写入Web.config
                WriteWebConfig(GetSqlConnectionStr("server", "user", "pwd", "dbname"),
                    "targetdir",
                    "dbconnectionString");

                //加密Web.config中的connectionStrings节
                InstallHelper.EncryptWebConfig.EncryptTheWebConfig(targetWithoutLastslash);

                #endregion

                #region 创建准备生成快捷方式
                // Filled by 开始和桌面快捷方式保存 with the full .lnk paths of the two shortcuts.
                string lnk开始菜单保存路径 = "", lnk桌面保存路径 = "";     //快捷方式保存路径
                开始和桌面快捷方式保存(
                    icoPath,
                    ref lnk开始菜单保存路径, ref lnk桌面保存路径,
                    webDirName, HOMEPAGE_FILENAME
                    );

                #endregion
            }
            catch (Exception e)
            {
                // Shows the full exception text to the person running setup; rethrowing lets the
                // installer see that Install failed.
                System.Windows.Forms.MessageBox.Show(e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// Not called anywhere.
        /// </summary>
        private void DeleteIfExists(string filePath)
        {
            if (System.IO.File.Exists(filePath))
            {
                System.IO.File.Delete(filePath);
            }
        }

        /// <summary>
        /// 生成开始菜单和桌面快捷方式
        /// </summary>
        /// <param name="icopath">快捷方式图标</param>
        /// <param name="开始菜单快捷方式_保存路径"></param>
        /// <param name="桌面快捷方式_保存路径"></param>
        /// <param name="web虚拟路径名"></param>
        /// <param name="默认首页"></param>
        private void 开始和桌面快捷方式保存(
            string icopath,
            ref string 开始菜单快捷方式_保存路径,
            ref string 桌面快捷方式_保存路径,
            string web虚拟路径名,
            string 默认首页
            )
        {
            try
            {
                #region 桌面目录和开始菜单目录部分
                // StartMenu is the current user's Start menu folder; DesktopDirectory is the
                // current user's physical desktop folder.
                string targetDir_Start = System.Environment.GetFolderPath(Environment.SpecialFolder.StartMenu);  //获得某special folder的目录 
                string targetDir_Desktop = System.Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);  //获得某special folder的目录 
                #endregion
                #region 快捷方式名称部分
                string 快捷方式名称 = web虚拟路径名;
                #endregion
                #region 快捷方式链接到哪里
                string 快捷方式链接到哪里 = string.Format(@"http://localhost/{0}/{1}", web虚拟路径名, 默认首页);
                #endregion
                #region 快捷方式描述
                string 快捷方式的描述 = web虚拟路径名;
                #endregion
                #region 快捷方式的ico文件路径
                string 快捷方式的ICO文件路径 = icopath;
                #endregion
                #region 开始菜单提示消息
                // These words go into the "already exists, overwrite?" prompt so the user can tell
                // which of the two shortcuts is meant.
                string 开始菜单提示消息 = "开始菜单";
                string 桌面提示消息 = "桌面";
                #endregion

                // The Start menu shortcut is made first, then the desktop one; each call writes
                // its .lnk path back through the ref parameter, even when the user declines to
                // overwrite.
                InstallHelper.ShortCut.生成快捷方式(targetDir_Start, 快捷方式名称, 快捷方式链接到哪里, 快捷方式的描述, 快捷方式的ICO文件路径, 开始菜单提示消息,
                               ref 开始菜单快捷方式_保存路径);
                InstallHelper.ShortCut.生成快捷方式(targetDir_Desktop, 快捷方式名称, 快捷方式链接到哪里, 快捷方式的描述, 快捷方式的ICO文件路径, 桌面提示消息,
                                 ref 桌面快捷方式_保存路径);
            }
            catch (Exception e)
            {
                // Wraps any failure in a new Exception whose message is this prefix plus the
                // original message; Install's catch then shows it and rethrows.
                throw new Exception("创建快捷方式错误!" + e.Message);
            }
        }
        /// <summary>
        /// 将配置信息写入Web.config
        /// </summary>
        /// <param name="modifiedSqlStr">要写入的Sql语句，用于替换connectionString里的**</param>
        /// <param name="contextTargetDir">InstallCommonContextParameters里的targetdir的值：安装目录</param>
        /// <param name="RegexPattern">Web.config中connectionString里的正则式</param>
        protected void WriteWebConfig(string modifiedSqlStr, string contextTargetDir, string RegexPattern)
        {
            try
            {
                // contextTargetDir is a Context.Parameters key (Install passes "targetdir"), not a
                // path; its value must end in a backslash so "Web.config" can be appended.
                string targetDir = Context.Parameters[contextTargetDir].ToString();  //安装目录
                string webconfig = targetDir + "Web.config";

                FileInfo fi = new FileInfo(webconfig);

                // The pattern is matched case-insensitively and anywhere within the name, so
                // "dbconnectionString" also matches a name such as "MyDbConnectionStrings".
                Regex r = new Regex(RegexPattern, RegexOptions.IgnoreCase);

                XmlDocument doc = new XmlDocument();
                doc.Load(fi.FullName);

                XmlElement root = doc.DocumentElement;

                // After aspnet_regiis encrypts the section these add elements are replaced by
                // encrypted data, so this rewrite has to run before EncryptTheWebConfig.
                XmlNodeList xList = root.SelectNodes("/configuration/connectionStrings/add");
                foreach (XmlNode node in xList)
                {
                    // An add element without a name attribute, or a matching one without
                    // connectionString, throws a NullReferenceException.
                    if (r.IsMatch(node.Attributes["name"].Value))
                    {
                        node.Attributes["connectionString"].Value = modifiedSqlStr;
                        // The file is saved once per matching entry; if nothing matches,
                        // Web.config is left unwritten.
                        doc.Save(fi.FullName);
                    }
                }
            }
            catch (Exception e)
            {
                // As in Install, the error is shown to the user and then passed on to the caller.
                System.Windows.Forms.MessageBox.Show(e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// 用传过来的SQLconnectionstring（生成sql数据库附加语句的连接字符串）连接到sqlserver数据库，吧 attachDbSQLStr放到SQLserver里执行
        /// </summary>
        /// <param name="connectionstring"></param>
        /// <param name="attachDbSQLStr"></param>
        private void ExecuteSql(string connectionstring, string attachDbSQLStr)
        {
            // Opens its own connection for this one statement.
            SqlConnection conn = new SqlConnection(connectionstring);
            SqlCommand comm = new SqlCommand(attachDbSQLStr, conn);
            try
            {
                conn.Open();
                comm.ExecuteNonQuery();

            }
            catch (SqlException e)
            {
                throw e;
            }
            finally
            {
                // The finally block closes the connection whether the attach succeeds or throws.
                conn.Close();
            }

        }
        /// <summary>
        /// 返回要写如Web.config的sql数据库附加语句
        /// </summary>
        /// <param name="contextDataName">contextParameter:表明是dbname,用于从contextParameter中（从自定义界面输入的dbname）获取dbname，作为sp_attach_db的参数@dbname的值</param>
        /// <param name="strMdf">sp_attach_db的参数@filename1= strMdf  strMdf作为参数传入</param>
        /// <param name="strLdf">strLdf作为参数传入</param>
        /// <returns></returns>
        public string GetAttachDbSQLStr(string contextDataName, string strMdf, string strLdf)
        {

            // contextDataName is a parameter key ("dbname"), not the database name itself.
            string dataName = Context.Parameters[contextDataName].ToString();    //数据库名称

            // E.g. dbname CRM gives EXEC sp_attach_db @dbname = 'CRM', @filename1 =
            // '...\App_Data\Data.mdf',@filename2='...'; the file paths are opened by the SQL
            // Server service, so they must exist on the server's machine.
            return @"EXEC sp_attach_db @dbname = '" + EscapeSqlLiteral(dataName) +
                      "', @filename1 = '" + EscapeSqlLiteral(strMdf) +
                      "',@filename2='" + EscapeSqlLiteral(strLdf) + "'";
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote, the T-SQL escape inside a '...' literal, e.g. "O'Brien"
            // becomes "O''Brien"; null stays null and concatenates as empty.
            return value == null ? null : value.Replace("'", "''");
        }


        /// <summary>
        /// 获取 安装web应用的str文件夹  =   "WebTest"，这个可能作为 虚拟目录的名称
        /// </summary>
        public string GetWebDir(string targetdir)
        {
            // The pattern is \\$ and strips one trailing backslash, e.g.
            // "C:\inetpub\wwwroot\WebTest\" becomes "C:\inetpub\wwwroot\WebTest".
            string str = Regex.Replace(targetdir, "\\\\$", "");
            // Keeps the text after the last backslash, "WebTest"; with no backslash, LastIndexOf
            // gives -1, the start index is 0 and the whole string is returned.
            str = str.Substring(str.LastIndexOf("\\") + 1);
            return str;
        }

        /// <summary>
        /// 获取web连接数据库的连接字符串
        /// </summary>
        /// <param name="contextServer">常量：server</param>
        /// <param name="contextUid">常量：uid</param>
        /// <param name="contextPwd">常量：pwd</param>
        /// <param name="contextDb">常量：dbname</param>
        /// <returns></returns>
        private string GetSqlConnectionStr(string contextServer, string contextUid, string contextPwd, string contextDb)
        {
            //获得指定参数的值
            string server = Context.Parameters[contextServer].ToString();    //服务器名
            // Context.Parameters returns null for a missing key, so ToString throws if server,
            // user, pwd or dbname was not supplied.
            string strUser = Context.Parameters[contextUid].ToString();      //用户名
            string strPass = Context.Parameters[contextPwd].ToString();      //密码
            string DBNAME = Context.Parameters[contextDb].ToString();  //数据库名

            //生成sql连接字符串
            return GetSetupConnectionString(server, strUser, strPass, DBNAME);
        }
        /// <summary>
        /// 获得数据库连接服务器上默认数据库master的连接字符串
        /// </summary>
        /// <returns></returns>
        private string GetSqlConnectionStrDBMaster(string contextServer, string contextUid, string contextPwd)
        {
            //获得指定参数的值
            string server = Context.Parameters[contextServer].ToString();    //服务器名
            // The same as GetSqlConnectionStr, but fixed to master, because the target database
            // does not exist until sp_attach_db has run.
            string strUser = Context.Parameters[contextUid].ToString();      //用户名
            string strPass = Context.Parameters[contextPwd].ToString();      //密码

            //生成sql连接字符串
            return GetSetupConnectionString(server, strUser, strPass, "master");
        }
        /// <summary>
        /// 这个是通用的方法，也就是说不限于使用参数
        /// </summary>
        /// <param name="server">用于连接数据库sqlserver的服务器名称</param>
        /// <param name="strUser">用于连接数据库sqlserver的用户名</param>
        /// <param name="strPass">用于连接数据库sqlserver的密码</param>
        /// <param name="DBNAME">用于连接数据库sqlserver的数据库名</param>
        /// <returns></returns>
        public string GetSetupConnectionString(string server, string strUser, string strPass, string DBNAME)
        {
            // The builder quotes a value holding ; or =, so it stays one value.
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            // server, uid, pwd and database are SqlClient synonyms for Data Source, User ID,
            // Password and Initial Catalog, so the result uses SQL Server authentication.
            builder["server"] = server;
            builder["uid"] = strUser;
            builder["pwd"] = strPass;
            builder["database"] = DBNAME;
            return builder.ConnectionString;
        }

        #endregion
    }
}
