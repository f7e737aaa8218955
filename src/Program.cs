using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using Lorvafen.Launcher.Core;

namespace Lorvafen.Launcher
{
    internal static class Program
    {
        public const string DefaultManifestUrl = "https://updates.example/client/manifest.json";

        public static readonly string ExePath = Process.GetCurrentProcess().MainModule.FileName;

        [STAThread]
        private static int Main(string[] args)
        {
            LauncherOptions options;
            try
            {
                options = LauncherOptions.Parse(args);
            }
            catch (ArgumentException ex)
            {
                // Main returns 2 for a bad command line, 1 when removal fails and 0 when removal
                // succeeds. Otherwise it returns the code from Application.Run.
                MessageBox.Show(ex.Message, "MU LORVAFEN Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
                return 2;
            }

            // The remove path needs no window, so it runs and returns before the WPF application
            // is created.
            if (options.RemoveClient)
            {
                return RemoveClient(options);
            }

            // TLS 1.2 is added to the enabled protocols before any download. The remove path
            // returns earlier and makes no request.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            return app.Run(new MainWindow(options));
        }

        private static int RemoveClient(LauncherOptions options)
        {
            // The uninstall log goes to the temp folder and not the install folder, since the
            // install folder is being deleted.
            var log = new LauncherLog(Path.Combine(Path.GetTempPath(), "MU-LORVAFEN-uninstall.log"));
            try
            {
                ClientUpdater.RemoveClient(options.InstallDir, log.Write);
                return 0;
            }
            catch (Exception ex)
            {
                log.Write("Remove client failed: " + ex);
                return 1;
            }
        }
    }

    // The launcher command line:
    //
    //   MU_LORVAFEN_Launcher.exe [--dir <folder>] [--manifest <url>] [--news <url>] [--updated] [--no-game]
    //   MU_LORVAFEN_Launcher.exe --remove-client --dir <folder>
    //
    // --updated is passed by the launcher itself when it relaunches after an update. --remove-client
    // deletes the client at --dir and exits; nothing else runs.
    internal sealed class LauncherOptions
    {
        public string InstallDir { get; private set; } = Path.GetDirectoryName(Program.ExePath);
        public string Manifest { get; private set; } = Program.DefaultManifestUrl;
        public string News { get; private set; } = GameNews.DefaultUrl;
        public bool JustUpdated { get; private set; }
        public bool RemoveClient { get; private set; }
        public bool NoGame { get; private set; }

        public static LauncherOptions Parse(string[] args)
        {
            var options = new LauncherOptions();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--dir":
                        // The folder is made absolute here, so the later comparison with the exe's
                        // folder and the restart arguments do not depend on the working directory.
                        options.InstallDir = Path.GetFullPath(Value(args, ref i));
                        break;
                    case "--manifest":
                        options.Manifest = Value(args, ref i);
                        break;
                    case "--news":
                        options.News = Value(args, ref i);
                        break;
                    case "--updated":
                        options.JustUpdated = true;
                        break;
                    case "--no-game":
                        options.NoGame = true;
                        break;
                    case "--remove-client":
                        options.RemoveClient = true;
                        break;
                    default:
                        // Any unknown argument stops parsing. The whole command line is rejected,
                        // not just that token.
                        throw new ArgumentException(
                            "The argument \"" + args[i] + "\" is not known. The launcher accepts " +
                            "--dir, --manifest, --news, --updated, --no-game and --remove-client.");
                }
            }
            return options;
        }

        // Arguments for the relaunched process, always quoted so a value holding a space does
        // not break it into two arguments.
        public string RestartArguments()
        {
            string args = "--updated";
            if (!string.Equals(InstallDir, Path.GetDirectoryName(Program.ExePath), StringComparison.OrdinalIgnoreCase))
                args += " --dir " + Quote(InstallDir);
            if (Manifest != Program.DefaultManifestUrl)
                args += " --manifest " + Quote(Manifest);
            if (News != GameNews.DefaultUrl)
                args += " --news " + Quote(News);
            if (NoGame)
                args += " --no-game";
            return args;
        }

        private static string Value(string[] args, ref int i)
        {
            // A flag given as the last argument has no value, so this throws instead of reading
            // past the end of the array. Main shows the message and exits with 2.
            if (i + 1 >= args.Length)
                throw new ArgumentException("The argument " + args[i] + " needs a value.");
            return args[++i];
        }

        private static string Quote(string value)
        {
            // Trailing backslashes are doubled because a single backslash before the closing quote
            // would escape it under the Windows argument rules, gluing the next argument onto this
            // one; doubled, they stand for themselves, so a root such as C:\ stays C:\.
            return "\"" + value + value.Substring(value.TrimEnd('\\').Length) + "\"";
        }
    }

    // Small append-only log. Writing must never break the caller, so I/O and access failures
    // are swallowed.
    internal sealed class LauncherLog
    {
        private const long MaxBytes = 1048576;

        private readonly string _file;
        private readonly object _lock = new object();

        public LauncherLog(string file)
        {
            _file = file;
        }

        public void Write(string line)
        {
            lock (_lock)
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    // The log grows past MaxBytes by at most one line before it is deleted and
                    // started again, so the file stays near 1 MiB.
                    if (File.Exists(_file) && new FileInfo(_file).Length > MaxBytes)
                        File.Delete(_file);
                    File.AppendAllText(_file, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, line, Environment.NewLine));
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }
    }
}
