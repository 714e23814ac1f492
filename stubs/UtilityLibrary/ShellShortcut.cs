/*
 * Stand-in for UtilityLibrary's ShellShortcut, which wraps the Windows shell's shortcut object
 * (these machines have none): Save writes the shortcut file at its path, holding the target and
 * the working directory.
 */
using System.IO;

namespace UtilityLibrary
{
    public class ShellShortcut
    {
        private readonly string linkPath;

        public ShellShortcut(string linkPath)
        {
            this.linkPath = linkPath;
        }

        public string Path { get; set; }
        public string WorkingDirectory { get; set; }

        public void Save()
        {
            File.WriteAllText(linkPath, "Path=" + Path + "\nWorkingDirectory=" + WorkingDirectory + "\n");
        }
    }
}
