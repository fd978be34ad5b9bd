// Stand-in for CorelDRAW, the host's part: creates the stand-in Application and shows the
// Ralnolia docker in a window, as CorelDRAW hosts it. WPF: builds anywhere, runs on Windows.
using System;

namespace CorelDraw
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var app = new CorelApplication();
            var window = new System.Windows.Window
            {
                Title = "CorelDRAW stand-in · Ralnolia", Width = 400, Height = 900,
                Content = new Ralnolia.DockerUI(app)
            };
            new System.Windows.Application().Run(window);
        }
    }
}
