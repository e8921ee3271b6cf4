// Stand-in for the COM interop of Windows Script Host (IWshRuntimeLibrary), which has no COM to
// talk to here. Only the members that InstallHelper.ShortCut calls. Save writes the shortcut's
// fields as plain text, not the binary .lnk format.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface WshShell
    {
        object CreateShortcut(string PathLink);
    }

    public class WshShellClass : WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public interface IWshShortcut
    {
        string TargetPath { get; set; }
        string WorkingDirectory { get; set; }
        int WindowStyle { get; set; }
        string Description { get; set; }
        string IconLocation { get; set; }
        void Save();
    }

    class WshShortcut : IWshShortcut
    {
        readonly string path;

        public WshShortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public int WindowStyle { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }

        // Like the real one, fails where the shortcut's folder does not exist.
        public void Save()
        {
            File.WriteAllText(path,
                "TargetPath=" + TargetPath + "\r\nWorkingDirectory=" + WorkingDirectory +
                "\r\nWindowStyle=" + WindowStyle + "\r\nDescription=" + Description +
                "\r\nIconLocation=" + IconLocation + "\r\n");
        }
    }
}
