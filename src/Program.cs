/*
 * Starts the WPF application by loading the main window from embedded XAML and handing it to
 * WpfShell. Once the window has loaded, it opens the file named by the first command-line
 * argument, if that file exists.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace OmniZip
{
    public sealed class FileRow { public int Index { get; set; } public string Title { get; set; } public string Original { get; set; } public string Detail { get; set; } public string Glyph { get; set; } }
    static class Program
    {
        /// <summary>
        /// WPF requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            var application = new Application();
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OmniZip.Shell.xaml")!;
            var window = (Window)XamlReader.Load(stream);
            var shell = new WpfShell(window);
            window.Loaded += async (_, _) => { if (args.Length > 0 && File.Exists(args[0])) await shell.Open(args[0]); };
            application.Run(window);
        }
    }
}
