// Stand-in for the game (SpaceMMO.exe), which cannot be had here: a plain window that shows the
// three variables the launcher hands it, and exits with 0 (Quit) or 10 (Log out).
using System;
using System.Drawing;
using System.Windows.Forms;

static class Game
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "SpaceMMO", ClientSize = new Size(520, 160) };
        var y = 12;
        foreach (var name in new[] { "SPACEMMO_SERVER", "SPACEMMO_TOKEN", "SPACEMMO_VERSION" })
        {
            form.Controls.Add(new Label { Text = name + "=" + Environment.GetEnvironmentVariable(name), Location = new Point(12, y), AutoSize = true });
            y += 28;
        }
        var quit = new Button { Text = "Quit", Location = new Point(12, y + 8), Width = 120 };
        quit.Click += (_, _) => Environment.Exit(0);
        var logOut = new Button { Text = "Log out", Location = new Point(144, y + 8), Width = 120 };
        logOut.Click += (_, _) => Environment.Exit(10);
        form.Controls.AddRange([quit, logOut]);
        Application.Run(form);
    }
}
