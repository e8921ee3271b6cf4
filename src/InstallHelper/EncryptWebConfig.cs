/*
 * Encrypts the connectionStrings section of a site's Web.config. It writes a temporary encrypt.bat
 * into the site folder and converts it from UTF-8 to the system ANSI code page so that cmd reads
 * non-ASCII paths correctly. It then runs the batch hidden, waits for it and deletes it. The batch
 * adds the .NET Framework 2.0 folder to PATH and calls aspnet_regiis -pef on the given folder,
 * which must be the physical folder holding Web.config.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Permissions;
using System.Text;

namespace InstallHelper
{
    class EncryptWebConfig
    {
        public static void EncryptTheWebConfig(string targetdir)
        {
            //安装程序目录
            WriteABatchToEncryptBat(targetdir);

            // Must be the same path that WriteABatchToEncryptBat writes to.
            string encryptWebConfigBatPath = Path.Combine(targetdir, "encrypt.bat");

            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(encryptWebConfigBatPath);
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;//隐藏窗体
                p.Start();
                // Waiting ensures encryption has finished before Install continues and before the
                // batch file is deleted below.
                p.WaitForExit();
            }

            if (File.Exists(encryptWebConfigBatPath)) File.Delete(encryptWebConfigBatPath);
        }

        //将一个用来加密的bat文件写入安装目录下
        //注意：bat文件使用UTF8编码，而web安装文件夹下，有很多中文名称的文件夹，解析会乱码，
        //bat文件解析乱码遇到点是执行不了
        //因此需要将bat文件转变为ansi编码格式
        public static void WriteABatchToEncryptBat(string targetdir)
        {
            string encryptWebConfigBatPath
                        = Path.Combine(targetdir, "encrypt.bat");

            // File.CreateText writes UTF-8, which is why the file is converted once it is
            // complete.
            StreamWriter sw = File.CreateText(encryptWebConfigBatPath);
            sw.WriteLine("echo off");

            //将 %SystemRoot%\Microsoft.NET\Framework\v2.0.50727 路径添加到PATH中
            string strPathCommand = @"PATH %PATH%;%SystemRoot%\Microsoft.NET\Framework\v2.0.50727";
            sw.WriteLine(strPathCommand);
            string commandTemplate = @"aspnet_regiis -pef connectionStrings ""@-targetdir""";
            // E.g. "C:\inetpub\wwwroot\WebTest" gives aspnet_regiis -pef connectionStrings
            // "C:\inetpub\wwwroot\WebTest"; the quotes keep a path with spaces as one argument.
            string encryptCommand = commandTemplate.Replace("@-targetdir", targetdir);
            sw.WriteLine(encryptCommand);
            sw.Flush();
            sw.Close();
            sw.Dispose();

            //如果将编码方式UTF-8的文件用DOS命令解析会出现一些问题
            //用UTF8编码的bat文件通过使用cmd调用此bat会出现错误
            //要求bat文件必须是ANSI编码方式
            //这一段将此bat的编码方式直接实现更改
            UTF82ANSI(encryptWebConfigBatPath);
        }


        /// <summary>
        /// 将某个文件在非ANSI编码方式下编码转换为ANSI字符集编码
        /// </summary>
        /// <param name="filepath">该文件的目录地址（可以以路径结尾也可以单独文件名结尾）</param>
        private static void UTF82ANSI(string filepath)
        {
            //文件是什么编码方式打开文件的写入都要是该文件的编码方式
            StreamReader sr = new StreamReader(filepath, Encoding.UTF8, false);
            // Encoding detection is off, so the text is always decoded as UTF-8.
            string originalStr = sr.ReadToEnd();
            sr.Close();
            //文件是什么编码方式打开文件的写入都要是该文件的编码方式
            StreamWriter sw = new StreamWriter(filepath, false, Encoding.Default);
            sw.Write(originalStr);
            sw.Close();
        }
    }
}
