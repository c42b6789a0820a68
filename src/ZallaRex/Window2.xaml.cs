using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace ZallaRex
{
    public partial class Window2 : Window
    {
        public Window2()
        {
            InitializeComponent();

            // The version is read from the file version resource of this assembly on disk.
            FileVersionInfo vi = FileVersionInfo.GetVersionInfo(new Uri(typeof(Window2).Assembly.CodeBase).LocalPath);
            string patch = "";
            if (vi.FilePrivatePart != 0) patch = "." + vi.FilePrivatePart.ToString();
            AppName.Text = "ZallaRex\n" + 
                "Version " + vi.FileMajorPart + "." + vi.FileMinorPart + "." + vi.FileBuildPart + patch;

            AppName.Text = AppName.Text + "\n\nCopyright © 2018-2023 Northwind Instruments";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
