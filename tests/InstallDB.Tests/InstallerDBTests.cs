/*
 * Drives InstallerDB the way the setup would, against a TdsServer started per test on a port the
 * system picks and a fresh copy of the WebSite folder under the temp path. Web.config is then read
 * back with XPath to check which connection strings changed. Each test makes its own folder
 * through NewFolder, so no two tests share files. The remaining tests call one helper each: the
 * attach statement's quoting, the web folder name, the encryption batch and the shortcut.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.IO;
using System.Xml;
using InstallHelper;
using SqlServer;
using Xunit;

namespace InstallDB.Tests
{
    public class InstallerDBTests
    {
        const string Password = "Secret#1";

        static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>A copy of stubs/WebSite, with an unrelated connection string beside the installer's.</summary>
        static string WebSiteCopy()
        {
            // The relative part is appended with + rather than Path.Combine because it starts with
            // a separator, which Path.Combine would treat as rooted, dropping folder; for site
            // "/b/WebSite" and file "/b/WebSite/App_Data/x.mdf" the copy goes to folder +
            // "/App_Data/x.mdf".
            string folder = NewFolder(), site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebSite");
            foreach (string file in Directory.GetFiles(site, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(folder + file.Substring(site.Length)));
                File.Copy(file, folder + file.Substring(site.Length));
            }
            string config = Path.Combine(folder, "Web.config");
            // The extra entry lets a test check that Install rewrites only its own connection
            // string and leaves the others as they were.
            File.WriteAllText(config, File.ReadAllText(config).Replace("</connectionStrings>", "<add name=\"logging\" connectionString=\"keep\" /></connectionStrings>"));
            return folder;
        }

        /// <summary>The installer with the five parameters that the setup hands its custom action.</summary>
        static InstallerDB Installer(string folder, string dbname, int port)
        {
            InstallerDB installer = new InstallerDB { Context = new InstallContext() };
            // Backslashes and a trailing backslash give the path as a Windows path; TdsServer
            // turns the backslashes back into the local separator before opening the files.
            installer.Context.Parameters["targetdir"] = folder.Replace('/', '\\') + "\\";
            installer.Context.Parameters["dbname"] = dbname;
            installer.Context.Parameters["server"] = "127.0.0.1," + port;
            installer.Context.Parameters["user"] = "sa";
            installer.Context.Parameters["pwd"] = Password;
            return installer;
        }

        static string ConnectionString(string folder, string name)
        {
            XmlDocument config = new XmlDocument();
            config.Load(Path.Combine(folder, "Web.config"));
            // Yields the attribute's text; where no entry has that name SelectSingleNode gives
            // null and .Value throws.
            return config.SelectSingleNode("/configuration/connectionStrings/add[@name='" + name + "']/@connectionString").Value;
        }

        [Fact]
        public void InstallAttachesTheDatabaseAndWritesItsConnectionStringIntoWebConfig()
        {
            // Port 0 lets the system choose a free port, read back through server.Port.
            TdsServer server = new TdsServer(0, Password);
            server.Start();
            string folder = WebSiteCopy();
            InstallerDB installer = Installer(folder, "CRM", server.Port);

            // On this machine Install goes on to the encryption step, which can't start a .bat.
            Record.Exception(() => installer.Install(new Hashtable()));

            // The expected string comes from the installer's own method, so the test checks that
            // it was written and that it works, not how it is built.
            string connectionString = installer.GetSetupConnectionString("127.0.0.1," + server.Port, "sa", Password, "CRM");
            Assert.Equal(connectionString, ConnectionString(folder, "dbconnectionString"));
            Assert.Equal("keep", ConnectionString(folder, "logging"));
            // Opening succeeds only if the login's database is known to TdsServer, which happens
            // only after the attach went through.
            using (SqlConnection connection = new SqlConnection(connectionString))
                connection.Open();
        }

        [Fact]
        public void InstallFailsBeforeWritingWebConfigWhenTheDatabaseFileIsMissing()
        {
            TdsServer server = new TdsServer(0, Password);
            server.Start();
            string folder = WebSiteCopy();
            File.Delete(Path.Combine(folder, "App_Data", "CRMTest2014_Data.mdf"));

            // With the .mdf gone, TdsServer answers the attach with error 5120, which is expected
            // to make Install throw.
            Assert.ThrowsAny<Exception>(() => Installer(folder, "CRM", server.Port).Install(new Hashtable()));
            // The entry must still hold the value from the copied Web.config, showing that the
            // failure came before the config was written.
            Assert.Equal("**", ConnectionString(folder, "dbconnectionString"));
        }

        [Fact]
        public void AttachStatementDoublesSingleQuotes()
        {
            InstallerDB installer = new InstallerDB { Context = new InstallContext() };
            installer.Context.Parameters["dbname"] = "O'Neil";

            // The spacing differs between @filename1 and @filename2, so this pins the exact text,
            // though TdsServer's pattern would accept either spacing.
            Assert.Equal(@"EXEC sp_attach_db @dbname = 'O''Neil', @filename1 = 'C:\O''s\a.mdf',@filename2='C:\O''s\a.ldf'",
                installer.GetAttachDbSQLStr("dbname", @"C:\O's\a.mdf", @"C:\O's\a.ldf"));
        }

        [Fact]
        public void WebDirIsTheInstallFoldersLastName()
        {
            // Both calls must give the same name, with and without the trailing backslash.
            Assert.Equal("WebTest", new InstallerDB().GetWebDir(@"C:\inetpub\wwwroot\WebTest\"));
            Assert.Equal("WebTest", new InstallerDB().GetWebDir(@"C:\inetpub\wwwroot\WebTest"));
        }

        [Fact]
        public void EncryptBatchRunsAspnetRegiisOnTheFolder()
        {
            string folder = NewFolder();
            EncryptWebConfig.WriteABatchToEncryptBat(folder);

            string[] lines = File.ReadAllLines(Path.Combine(folder, "encrypt.bat"));
            Assert.Equal(@"PATH %PATH%;%SystemRoot%\Microsoft.NET\Framework\v2.0.50727", lines[1]);
            Assert.Equal("aspnet_regiis -pef connectionStrings \"" + folder + "\"", lines[2]);
        }

        [Fact]
        public void ShortcutIsSavedUnderItsNameAndLinksToTheUrl()
        {
            string folder = NewFolder(), saved = "";
            // The ref argument receives the path that was written; with the WSH stub the .lnk is
            // plain text, which is why Contains can find the URL.
            ShortCut.生成快捷方式(folder, "WebTest", "http://localhost/WebTest/Default.aspx", "WebTest", "favicon.ico", "桌面", ref saved);

            Assert.Equal(Path.Combine(folder, "WebTest.lnk"), saved);
            Assert.Contains("http://localhost/WebTest/Default.aspx", File.ReadAllText(saved));
        }
    }
}
