/*
 * Creates a Windows .lnk shortcut through the Windows Script Host COM object model, pointing at a
 * program or URL with a given description and icon. The full .lnk path is handed back through the
 * ref parameter. If a file already exists there, the user is asked whether to overwrite it, and
 * the shortcut is saved only on Yes.
 */
using System;
using System.IO;
using IWshRuntimeLibrary;

namespace InstallHelper
{
    internal class ShortCut
    {
        /// <summary>
        /// 生成快捷方式，生成在哪里/快捷方式名字/快捷方式描述/链接到哪里/快捷方式ico文件路径；如果已经存在，询问是否覆盖
        /// </summary>
        /// <param name="存放路径地址">快捷方式生成到指定路径</param>
        /// <param name="快捷方式名字">快捷方式名字</param>
        /// <param name="链接到哪里">要快捷启动的程序或程序所在位置；如果是web项目，就指定为web项目http://127.0.0.1:3814/VS-FindWordxxx/（默认首页）</param>
        /// <param name="描述"></param>
        /// <param name="ico文件路径">指定ico文件路径，某个可执行文件，下附的图标不匹配，这样就可以统一指定图标了</param>
        /// <param name="若存在提示消息"></param>
        /// <param name="保存的路径"></param>
        public static void 生成快捷方式(string 存放路径地址,
                               string 快捷方式名字,
                               string 链接到哪里,
                               string 描述,
                               string ico文件路径,
                               string 若存在提示消息,
                               ref string 保存的路径
                               )
        {
            //指定快捷方式名字
            string shortName = 快捷方式名字 + ".lnk";

            //存放路径
            string path = 保存的路径 = System.IO.Path.Combine(存放路径地址, shortName);

            //生成快捷方式
            WshShell shell = new WshShellClass();

            //快捷方式ico
            //指定快捷方式ico所在路径
            String ico = ico文件路径;
            //指定快捷方式描述
            String desc = 描述;

            //快捷方式是什么程序，快捷方式快捷链接到哪里
            String target = 链接到哪里;

            // CreateShortcut only builds the shortcut in memory for that path; nothing is written
            // until Save. 保存的路径 was already set above, so the caller gets the path even if nothing
            // is saved.
            IWshShortcut shortcut = (IWshShortcut)shell.CreateShortcut(path);
            shortcut.TargetPath = target;
            // A program starts in its own folder; a URL keeps the installer's current directory.
            shortcut.WorkingDirectory = Path.IsPathRooted(target) ? Path.GetDirectoryName(target) : Environment.CurrentDirectory;
            // A WindowStyle of 1 opens the target in a normal window.
            shortcut.WindowStyle = 1;
            shortcut.Description = desc;
            // The ",0" suffix selects the first icon in the file; for an .ico file, that is the
            // icon itself.
            shortcut.IconLocation = string.Format("{0},0", ico);

            // A new shortcut is written without asking; an existing .lnk at the same path is
            // replaced only after confirmation.
            if (System.IO.File.Exists(path))
            {
                // Button1 makes Yes the default, and 若存在提示消息 names the location in both the text
                // and the caption.
                if (System.Windows.Forms.MessageBox.Show(
                    string.Format("{0}快捷方式已经存在,是否覆盖?", 若存在提示消息),
                    string.Format("安装{0}快捷方式", 若存在提示消息),
                    System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question,
                    System.Windows.Forms.MessageBoxDefaultButton.Button1)
                    == System.Windows.Forms.DialogResult.Yes)
                {
                    shortcut.Save();
                }
            }
            else
            {
                shortcut.Save();
            }
        }
    }
}
