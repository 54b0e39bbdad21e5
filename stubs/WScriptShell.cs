// Stand-in for the WScript.Shell COM object that Installer makes shortcuts with. Mono has no COM:
// Microsoft.VisualBasic's CreateObject makes this class, found by its ProgId. A shortcut here is a
// small text file naming the target and its folder.
using System.Runtime.InteropServices;

namespace SpaceMMO.Launcher;

[ProgId("WScript.Shell")]
public sealed class WScriptShell
{
    public Shortcut CreateShortcut(string path) => new(path);

    public sealed class Shortcut(string path)
    {
        public string TargetPath { get; set; } = "";
        public string WorkingDirectory { get; set; } = "";
        public string Description { get; set; } = "";

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, $"[Shortcut]\nTarget={TargetPath}\nWorkingDirectory={WorkingDirectory}\nDescription={Description}\n");
        }
    }
}
