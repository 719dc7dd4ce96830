// Shows a camera's feed: mono Example.exe URL (http://host:port/path or stream://host:port)
using System;
using System.Windows.Forms;
using StarDotNet;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        Form form = new Form { Text = "HttpImage example", Width = 480, Height = 400 };
        HttpImage image = new HttpImage { Dock = DockStyle.Fill };
        form.Controls.Add(image);
        form.Shown += (sender, e) => image.url = args[0];
        Application.Run(form);
    }
}
