// Stand-in for the game client, which can't be had here: a small window that says what it is and
// which folder it was started in, until it is closed.
using System;
using System.Windows.Forms;

static class Program
{
    [STAThread]
    static void Main()
    {
        var form = new Form { Text = "L2 (game stand-in)", Width = 460, Height = 140 };
        form.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = "Stand-in for the game client.\nStarted in: " + Environment.CurrentDirectory
        });
        Application.Run(form);
    }
}
