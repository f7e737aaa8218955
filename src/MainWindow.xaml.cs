/*
 * Runs the launcher window. On load it fetches the news feed and, at the same time, starts an
 * update run. The update run fetches the client manifest, may replace and restart the launcher
 * itself, checks the install against the manifest, downloads what differs and then offers to play.
 * If the network fails, OfflineAsync judges whether the game can still be played, using the last
 * saved manifest or, without one, only whether the game executable exists. All of this runs on the
 * UI thread, apart from the file check on the thread pool. One shared cancellation token stops it
 * when the window closes, and the _busy flag lets only one run go at a time. _action records what
 * the main button does next, and OnPlay reads it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Lorvafen.Launcher.Core;

namespace Lorvafen.Launcher;

public partial class MainWindow : Window
{
    private const string WebsiteUrl = "https://www.game.example";
    private const string RegisterUrl = "https://www.game.example/Account/Register";
    private const string DiscordUrl = "https://discord.gg/example";
    private const string GameExe = "Main.exe";

    /// <summary>
    /// Supplied by the caller. The install folder, the manifest and news sources, the test flags
    /// and the restart arguments all come from here.
    /// </summary>
    private readonly LauncherOptions _options;
    private readonly HttpClient _http;
    private readonly ClientUpdater _updater;
    private readonly LauncherLog _log;
    /// <summary>
    /// ToString(3) is used throughout, so the user agent and the labels show three version parts.
    /// </summary>
    private readonly Version _version = typeof(MainWindow).Assembly.GetName().Version!;
    /// <summary>
    /// Cancelled when the window starts closing. Every await in the update and news paths takes its
    /// token, so work stops instead of touching a window that is gone.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// All numbers and dates shown to the player are formatted with this culture. For example, 1234
    /// files is shown as "1.234".
    /// </summary>
    private readonly CultureInfo _spanish = CultureInfo.GetCultureInfo("es-ES");
    /// <summary>
    /// Set only through SetAction. OnPlay reads it to decide what a click on the main button does.
    /// </summary>
    private MainAction _action;
    /// <summary>
    /// Guards against re-entry. A Retry or Repair click during a run returns at once, because all
    /// of this runs on the UI thread.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// These two flags record whether each notes tab has content. UpdateNotesPanel reads them to
    /// show, hide or select the tabs.
    /// </summary>
    private bool _hasGameNews;
    private bool _hasClientNotes;

    internal MainWindow(LauncherOptions options)
    {
        _options = options;
        // The log is kept inside the install folder. The failure messages point the player to this
        // same relative path.
        _log = new LauncherLog(Path.Combine(options.InstallDir, ".launcher", "launcher.log"));
        _http = HttpContentSource.CreateClient("MU-LORVAFEN-Launcher/" + _version.ToString(3));
        // A manifest value that is an absolute http or https URI is downloaded. Anything else,
        // such as a Windows path, is read as a local folder.
        IContentSource source = IsHttp(options.Manifest, out var manifestUrl)
            ? new HttpContentSource(_http, manifestUrl!)
            : new FolderContentSource(options.Manifest);
        _updater = new ClientUpdater(options.InstallDir, source, _log.Write);

        InitializeComponent();
        VersionText.Text = "Launcher " + _version.ToString(3);
        // The news load starts first and is not awaited at once, so it runs alongside the update
        // run. It is awaited only after the run ends.
        Loaded += async (_, _) =>
        {
            var news = LoadNewsAsync();
            await RunAsync(repair: false);
            await news;
        };
        Closing += (_, _) => _closing.Cancel();
        // The shared HttpClient is disposed only after the window has closed, once Closing has
        // already cancelled any request still using it.
        Closed += (_, _) => _http.Dispose();
    }

    private async Task RunAsync(bool repair)
    {
        // A second call while a run is active does nothing. The button text set by that run stays
        // as it is.
        if (_busy)
        {
            return;
        }

        _busy = true;
        SetAction(MainAction.Busy, "BUSCANDO…");
        // Repair is hidden for the whole run and shown again only on success. So it can only start
        // a run while no other run is active.
        RepairButton.Visibility = Visibility.Hidden;
        var ct = _closing.Token;

        try
        {
            SelfUpdate.TryRemoveOld(Program.ExePath);
            SetStatus("Buscando actualizaciones…", "");
            Progress.IsIndeterminate = false;
            SetBar(0, 1);

            ClientManifest manifest;
            try
            {
                manifest = await _updater.GetManifestAsync(ct);
            }
            catch (Exception e) when (IsNetworkError(e) && !ct.IsCancellationRequested)
            {
                _log.Write($"No manifest: {e}");
                await OfflineAsync("No hay conexión con el servidor de descargas.");
                return;
            }

            // Client notes are shown before the self-update step. The player sees them even when
            // the launcher is blocked.
            ShowClientNotes(manifest);

            // A false result means the launcher is blocked, or it has started its replacement and
            // is closing. In both cases the run ends here without touching the game files.
            if (!await HandleSelfUpdateAsync(manifest, ct))
            {
                return;
            }

            // The check happens before any file is examined or written, so nothing is replaced
            // under a running game.
            if (IsGameRunning())
            {
                Fail("El juego está abierto. Ciérralo y pulsa Reintentar.", "");
                return;
            }

            SetStatus(repair ? "Revisando todos los archivos…" : "Revisando archivos…", "");
            SetAction(MainAction.Busy, "REVISANDO…");
            // Progress<T> is created here on the UI thread, so ShowProgress reports posted from
            // the thread-pool check and from the download run on the UI thread.
            var progress = new Progress<UpdateProgress>(ShowProgress);

            // The full file check runs on the thread pool so the window keeps repainting. Repair
            // is passed through to Check.
            var plan = await Task.Run(
                () => _updater.Check(manifest, repair, progress, ct), ct);

            if (!plan.IsUpToDate)
            {
                // The speed average starts fresh for the download, so readings from any earlier
                // download do not carry over.
                ResetSpeed();
                // A plan that downloads every manifest file counts as a first install. For
                // example, 1200 of 1200 files gets the first-time text, while 3 of 1200 gets the
                // update text.
                bool firstInstall = plan.ToDownload.Count == manifest.Files.Count;
                SetStatus(
                    firstInstall
                        ? "Descargando el juego por primera vez (" + Megabytes(plan.DownloadBytes) + ")"
                        : "Actualizando a la versión " + manifest.ClientVersion + " (" + Megabytes(plan.DownloadBytes) + ")",
                    "");
                SetAction(MainAction.Busy, "ACTUALIZANDO");
                await _updater.ApplyAsync(manifest, plan, progress, ct);
            }
            else
            {
                // Nothing is downloaded in this branch. Saving the manifest here still lets
                // OfflineAsync check the install later without a connection.
                _updater.SaveLastManifest(manifest);
            }

            SetBar(1, 1);
            // Downloads and removals both count as changes. For example, 2 downloads and 1 removal
            // report "3 archivos actualizados."
            int changed = plan.ToDownload.Count + plan.ToRemove.Count;
            SetStatus(
                "Cliente " + manifest.ClientVersion + " listo para jugar",
                changed switch
                {
                    0 => "Todo está al día.",
                    1 => "1 archivo actualizado.",
                    _ => changed.ToString("N0", _spanish) + " archivos actualizados.",
                });
            VersionText.Text = "Cliente " + manifest.ClientVersion + " · Launcher " + _version.ToString(3);
            SetAction(MainAction.Play, "JUGAR");
            RepairButton.Visibility = Visibility.Visible;
            PlayButton.Focus();
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception e) when (IsNetworkError(e))
        {
            _log.Write($"Download error: {e}");
            // The catches beside this one never see what the offline check throws, so it is handled
            // here, as they would.
            try
            {
                await OfflineAsync("Se cortó la conexión. Pulsa Actualizar para seguir donde quedó.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
            }
            catch (Exception offline)
            {
                _log.Write($"Error: {offline}");
                Fail(PlayerMessage(offline), "Detalle en .launcher\\launcher.log");
            }
        }
        catch (Exception e)
        {
            _log.Write($"Error: {e}");
            Fail(PlayerMessage(e), "Detalle en .launcher\\launcher.log");
        }
        finally
        {
            // The flag is cleared on every exit path, including the early returns, so Retry and
            // Repair can start a new run.
            _busy = false;
        }
    }

    /// <summary>Returns false when this instance must not go on: the launcher is blocked, or it was updated and this instance closes.</summary>
    private async Task<bool> HandleSelfUpdateAsync(ClientManifest manifest, CancellationToken ct)
    {
        // Decide weighs this launcher's version, the manifest and the JustUpdated option. The log
        // line below records what was asked and what was decided.
        var action = SelfUpdate.Decide(_version, manifest, _options.JustUpdated);
        _log.Write(
            $"Launcher {_version}, manifest asks for {manifest.MinLauncherVersion} or later, " +
            $"newest {manifest.Launcher?.Version ?? "none"}: {action}.");

        switch (action)
        {
            case SelfUpdateAction.None:
                return true;

            case SelfUpdateAction.Blocked:
                Fail(
                    "Este launcher es muy viejo y no se puede actualizar solo.",
                    "Descarga el instalador nuevo en https://www.game.example.");
                return false;
        }

        // Every action other than None or Blocked reaches this point, and the code assumes the
        // manifest then carries a launcher entry.
        var launcherEntry = manifest.Launcher!;
        try
        {
            SetStatus("Actualizando el launcher a la versión " + launcherEntry.Version + "…", "");
            SetAction(MainAction.Busy, "ACTUALIZANDO");
            string current = Program.ExePath;
            // The new launcher is downloaded next to the running one, under a ".new" suffix, and
            // is swapped in only after DownloadVerifiedAsync finishes.
            string next = current + ".new";

            long downloaded = 0;
            await _updater.DownloadVerifiedAsync(
                launcherEntry, next,
                n =>
                {
                    // The callback may run off the UI thread. So the running total is added
                    // atomically, and the bar update is posted to the dispatcher.
                    long value = Interlocked.Add(ref downloaded, n);
                    Dispatcher.BeginInvoke(() => SetBar(value, launcherEntry.Size));
                },
                ct);

            SelfUpdate.Swap(current, next);
            _log.Write("Launcher swapped to " + launcherEntry.Version + ". Restarting.");
            // The restarted launcher gets the same install folder as its working directory and the
            // restart arguments from the options. This instance then closes.
            Process.Start(new ProcessStartInfo(current, _options.RestartArguments()) { UseShellExecute = false, WorkingDirectory = _options.InstallDir });
            Close();
            // Returns false so RunAsync stops while this window closes.
            return false;
        }
        catch (Exception e) when (action == SelfUpdateAction.UpdateAvailable && !ct.IsCancellationRequested)
        {
            // The update is optional here, so the old launcher goes on.
            _log.Write($"Optional launcher update failed, the old launcher goes on: {e}");
            return true;
        }
    }

    private async Task OfflineAsync(string reason)
    {
        SetBar(0, 1);
        // This is the manifest saved by an earlier run. Without it the client version cannot be
        // checked.
        var saved = _updater.LoadLastManifest();
        bool clientReady;
        string clientLine;

        if (saved != null)
        {
            ShowClientNotes(saved);
            SetStatus(reason, "Revisando los archivos del juego…");
            var progress = new Progress<UpdateProgress>(ShowProgress);
            // This is a normal check against the saved manifest, not a repair. Any difference
            // means the game cannot be played offline.
            var plan = await Task.Run(
                () => _updater.Check(saved, repair: false, progress, _closing.Token));
            clientReady = plan.IsUpToDate;
            int changed = plan.ToDownload.Count + plan.ToRemove.Count;
            // Picks the wording from the count. For example, 0 changes reads as "complete", 1
            // change uses the singular, and 57 reads as "57 archivos del cliente no están al día."
            clientLine = clientReady
                ? "Tienes el cliente " + saved.ClientVersion + " completo."
                : changed == 1 ? "Un archivo del cliente no está al día."
                : changed.ToString("N0", _spanish) + " archivos del cliente no están al día.";
        }
        else
        {
            // With no saved manifest, the only test is whether the game executable exists. The
            // version stays unknown.
            clientReady = File.Exists(Path.Combine(_options.InstallDir, GameExe));
            clientLine = clientReady
                ? "No se pudo comprobar la versión del cliente."
                : "El juego todavía no está instalado.";
        }

        SetBar(0, 1);
        SetStatus(reason, clientReady ? clientLine + " Puedes jugar sin actualizar." : clientLine + " Revisa tu conexión.");
        if (clientReady)
        {
            // Offline play keeps the button enabled with smaller text. OnPlay treats PlayOffline
            // the same as Play.
            SetAction(MainAction.PlayOffline, "JUGAR SIN ACTUALIZAR", small: true);
        }
        else
        {
            SetAction(MainAction.Retry, "ACTUALIZAR");
        }
    }

    /// <summary>
    /// Resets the bar and turns the main button into Retry, so the player can always start a new
    /// run after an error.
    /// </summary>
    private void Fail(string message, string detail)
    {
        SetBar(0, 1);
        SetStatus(message, detail);
        SetAction(MainAction.Retry, "REINTENTAR");
    }

    private async Task LoadNewsAsync()
    {
        IReadOnlyList<GameNewsPost> posts;
        try
        {
            // The news option works like the manifest option: an http or https URI is downloaded
            // with the shared client, and anything else is read as a local file.
            posts = IsHttp(_options.News, out var url)
                ? await GameNews.GetAsync(_http, url!, _log.Write, _closing.Token)
                : GameNews.Parse(File.ReadAllBytes(_options.News));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException
            or HttpRequestException or OperationCanceledException)
        {
            // An unreachable news host, as in offline play, or its timeout hides the panel as a bad file does.
            _log.Write($"News: {_options.News} failed ({e.Message}). The news panel stays hidden.");
            // An empty list collapses the game tab below. If client notes exist too, their tab
            // stays.
            posts = Array.Empty<GameNewsPost>();
        }

        GameNotes.Children.Clear();
        foreach (var post in posts)
        {
            GameNotes.Children.Add(NewsItem(post));
        }

        _hasGameNews = posts.Count > 0;
        // preferGame switches the selection to the news tab when news exists. The news is selected
        // even if client notes were shown first.
        UpdateNotesPanel(preferGame: true);
    }

    private void ShowClientNotes(ClientManifest manifest)
    {
        ClientNotes.Children.Clear();

        // A null Notes or an empty item list counts as having no notes. The panel was already
        // cleared above, so old notes do not remain.
        _hasClientNotes = manifest.Notes?.Items is { Count: > 0 };
        if (manifest.Notes is { } notes && _hasClientNotes)
        {
            ClientNotes.Children.Add(new TextBlock
            {
                Text = notes.Title,
                FontFamily = (FontFamily)FindResource("Heading"),
                FontSize = 16,
                FontWeight = FontWeights.Bold,
                Foreground = (Brush)FindResource("GoldBright"),
                TextWrapping = TextWrapping.Wrap,
            });
            ClientNotes.Children.Add(new TextBlock
            {
                Text = FormatDate(notes.Date),
                Foreground = (Brush)FindResource("Muted"),
                FontSize = 11,
                Margin = new Thickness(0, 2, 0, 8),
            });
            foreach (var item in notes.Items)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
                var bullet = new TextBlock
                {
                    Text = "◆",
                    Foreground = (Brush)FindResource("Crimson"),
                    FontSize = 9,
                    Margin = new Thickness(0, 4, 8, 0),
                };
                DockPanel.SetDock(bullet, Dock.Left);
                row.Children.Add(bullet);
                row.Children.Add(new TextBlock
                {
                    Text = item,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xDD, 0xD6, 0xCB)),
                });
                ClientNotes.Children.Add(row);
            }
        }

        // No preferGame here, so the tab the player already has selected stays selected while it
        // still has content.
        UpdateNotesPanel();
    }

    private UIElement NewsItem(GameNewsPost post)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };

        var meta = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 3) };
        meta.Children.Add(new Border
        {
            Background = new SolidColorBrush(post.Category switch
            {
                "event" => Color.FromRgb(0x8E, 0x1B, 0x1F),
                "maintenance" => Color.FromRgb(0x4A, 0x46, 0x44),
                _ => Color.FromRgb(0x7A, 0x5A, 0x1C),
            }),
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(6, 1, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            Child = new TextBlock
            {
                Text = post.CategoryLabel.ToUpper(_spanish),
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
            },
        });
        meta.Children.Add(new TextBlock
        {
            Text = FormatDate(post.Date),
            Foreground = (Brush)FindResource("Muted"),
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
        });
        panel.Children.Add(meta);

        var title = new TextBlock
        {
            Text = post.Title,
            FontFamily = (FontFamily)FindResource("Heading"),
            FontSize = 15,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("GoldBright"),
            TextWrapping = TextWrapping.Wrap,
            Cursor = Cursors.Hand, // a click on the title opens the post
        };
        // The title and the "Leer más" link both open the post through OpenUrl, so both are held
        // to the same link filter.
        title.MouseLeftButtonUp += (_, _) => OpenUrl(post.Url);
        panel.Children.Add(title);

        var summary = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 18,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            MaxHeight = 36, // two lines
            TextTrimming = TextTrimming.WordEllipsis,
            Foreground = new SolidColorBrush(Color.FromRgb(0xCF, 0xC8, 0xBD)),
            Margin = new Thickness(0, 2, 0, 0),
        };
        summary.Inlines.Add(new System.Windows.Documents.Run(post.Summary));
        panel.Children.Add(summary);

        var more = new TextBlock { Margin = new Thickness(0, 3, 0, 0) };
        var link = new System.Windows.Documents.Hyperlink(new System.Windows.Documents.Run("Leer más ›"))
        {
            Foreground = (Brush)FindResource("Gold"),
            TextDecorations = null,
            Cursor = Cursors.Hand,
        };
        link.Click += (_, _) => OpenUrl(post.Url);
        more.Inlines.Add(link);
        panel.Children.Add(more);

        return panel;
    }

    private void UpdateNotesPanel(bool preferGame = false)
    {
        GameTab.Visibility = _hasGameNews ? Visibility.Visible : Visibility.Collapsed;
        ClientTab.Visibility = _hasClientNotes ? Visibility.Visible : Visibility.Collapsed;
        NotesPanel.Visibility = _hasGameNews || _hasClientNotes ? Visibility.Visible : Visibility.Collapsed;

        // The current selection stays valid only if its tab still has content. If neither tab is
        // checked, it counts as unavailable.
        bool selectedAvailable = GameTab.IsChecked == true
            ? _hasGameNews
            : ClientTab.IsChecked == true && _hasClientNotes;
        // Reselects when the current tab is empty, or when news is preferred and present. News
        // wins if preferred, or if there are no client notes. Otherwise the client tab is chosen.
        // If neither has content, nothing is checked and the panel is collapsed.
        if (!selectedAvailable || (preferGame && _hasGameNews))
        {
            if (_hasGameNews && (preferGame || !_hasClientNotes))
            {
                GameTab.IsChecked = true;
            }
            else if (_hasClientNotes)
            {
                ClientTab.IsChecked = true;
            }
        }
    }
    private void OnTabChanged(object sender, RoutedEventArgs e)
    {
        // The handler can fire while the XAML is still loading, before both panels are assigned.
        if (GameNotes == null || ClientNotes == null)
        {
            return;
        }

        GameNotes.Visibility = GameTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        ClientNotes.Visibility = ClientTab.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private string FormatDate(string isoDate)
    {
        // Only a strict yyyy-MM-dd string is reformatted, with the day, the Spanish month name and
        // the year. Any other text is shown as it came.
        if (DateTime.TryParseExact(isoDate, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return date.ToString("d 'de' MMMM 'de' yyyy", _spanish);
        }

        return isoDate;
    }

    private void ShowProgress(UpdateProgress p)
    {
        switch (p.Stage)
        {
            case UpdateStage.Checking:
                SetBar(p.FilesDone, p.FilesTotal);
                DetailText.Text = p.FilesDone.ToString("N0", _spanish) + " de " + p.FilesTotal.ToString("N0", _spanish) + " archivos";
                break;
            case UpdateStage.Downloading:
                SetBar(p.BytesDone, p.BytesTotal);
                // A non-positive total shows 100 %. Otherwise the percentage is rounded down in
                // integer math. For example, 512 of 2048 bytes gives 25 %.
                int percent = p.BytesTotal <= 0 ? 100 : (int)(p.BytesDone * 100 / p.BytesTotal);
                SetAction(MainAction.Busy, percent + " %");
                DetailText.Text = Megabytes(p.BytesDone) + " de " + Megabytes(p.BytesTotal)
                    + Speed(p.BytesDone, p.BytesTotal - p.BytesDone);
                break;
            case UpdateStage.Removing:
                DetailText.Text = "Quitando archivos viejos…";
                break;
        }
    }

    private void SetBar(long value, long total)
    {
        // The bar runs from 0 to 1000 and the value is clamped. For example, 250 of 1000 gives
        // 250, 5 of 3 gives 1000, and a total of 0 or less shows full.
        Progress.Value = total <= 0 ? 1000 : Math.Max(0, Math.Min(1000, value * 1000 / total));
    }

    private long _lastBytes;
    private DateTime _lastBytesTime = DateTime.UtcNow;
    private double _bytesPerSecond;

    /// <summary>
    /// Measures speed only when a second or more has passed since the last sample. This smooths it
    /// with 70 % of the old rate and 30 % of the new one. For example, 2 MB/s before and 4 MB/s now
    /// gives 2.6 MB/s.
    /// </summary>
    private string Speed(long bytes, long remaining)
    {
        var now = DateTime.UtcNow;
        var seconds = (now - _lastBytesTime).TotalSeconds;
        if (seconds >= 1)
        {
            double instant = (bytes - _lastBytes) / seconds;
            _bytesPerSecond = _bytesPerSecond <= 0 ? instant : _bytesPerSecond * 0.7 + instant * 0.3;
            _lastBytes = bytes;
            _lastBytesTime = now;
        }
        if (_bytesPerSecond <= 0)
        {
            // Until a first second has passed with bytes moving, no speed or time left is shown.
            return "";
        }

        // For example, 300 MB left at 2 MB/s is 150 seconds. That is 2.5 minutes, which is rounded
        // up to "unos 3 min".
        var eta = TimeSpan.FromSeconds(Math.Max(0, remaining) / _bytesPerSecond);
        var time = eta.TotalMinutes >= 1 ? $"unos {Math.Ceiling(eta.TotalMinutes):0} min" : "menos de 1 min";
        return " · " + Megabytes((long)_bytesPerSecond) + "/s · faltan " + Megabytes(remaining) + ", " + time;
    }

    private void ResetSpeed()
    {
        // Cleared before a download so the first sample measures from zero bytes, which is where
        // the download progress starts.
        _lastBytes = 0;
        _lastBytesTime = DateTime.UtcNow;
        _bytesPerSecond = 0;
    }

    private string Megabytes(long bytes)
    {
        // Divides by 1048576, so the value is in binary megabytes with one decimal and a Spanish
        // decimal comma.
        return (bytes / 1048576.0).ToString("0.0", _spanish) + " MB";
    }

    private void SetStatus(string status, string detail)
    {
        StatusText.Text = status;
        DetailText.Text = detail;
    }

    private void SetAction(MainAction action, string text, bool small = false)
    {
        _action = action;
        PlayButton.Content = text;
        PlayButton.FontSize = small ? 17 : 26;
        // The button is disabled only while Busy. Every other action leaves it clickable for
        // OnPlay.
        PlayButton.IsEnabled = action != MainAction.Busy;
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        switch (_action)
        {
            case MainAction.Play:
            case MainAction.PlayOffline:
                StartGame();
                break;
            case MainAction.Retry:
                // Retry starts a normal run, not a repair. Repair is only reached through its own
                // button.
                await RunAsync(repair: false);
                break;
        }
    }

    private async void OnRepair(object sender, RoutedEventArgs e)
    {
        await RunAsync(repair: true);
    }

    private void StartGame()
    {
        var exe = Path.Combine(_options.InstallDir, GameExe);
        // A missing executable turns the button into Retry, so the next click runs an update that
        // can restore it.
        if (!File.Exists(exe))
        {
            Fail("No se encuentra Main.exe.", "Pulsa Reintentar para descargar el juego.");
            return;
        }
        // The NoGame option stops just before the game would start. It shows the path and leaves
        // the launcher open.
        if (_options.NoGame)
        {
            _log.Write("--no-game: Main.exe not started.");
            SetStatus("Prueba: el juego no se inicia (--no-game).", exe);
            return;
        }

        _log.Write("Starting Main.exe.");
        Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = _options.InstallDir, UseShellExecute = false });
        // The launcher closes once the game has started.
        Close();
    }

    private void OnWebsite(object sender, RoutedEventArgs e) => OpenUrl(WebsiteUrl);
    private void OnDiscord(object sender, RoutedEventArgs e) => OpenUrl(DiscordUrl);
    private void OnRegister(object sender, RoutedEventArgs e) => OpenUrl(RegisterUrl);
    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void OpenUrl(string url)
    {
        // Anything that is not one of our own websites or the Discord link
        // gets no further than the log line.
        if (!GameNews.IsWebsiteLink(url) && url != DiscordUrl)
        {
            _log.Write("Blocked a link to " + url + ".");
            return;
        }

        // UseShellExecute is needed to open a URL in the default browser. Starting it as a plain
        // process would fail.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    /// <summary>True when Main.exe from this install is still running.</summary>
    private bool IsGameRunning()
    {
        var exe = Path.Combine(_options.InstallDir, GameExe);
        var name = Path.GetFileNameWithoutExtension(exe);
        // Processes are matched by name first, then by full path, compared without regard to case.
        // A game with the same name running from another folder does not block this install.
        foreach (var process in Process.GetProcessesByName(name))
        {
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (Exception e) when (e is Win32Exception or InvalidOperationException)
                {
                    // Needs elevation or has just exited; it cannot be checked, so it is not counted.
                }
            }
        }
        return false;
    }

    private static bool IsHttp(string value, out Uri? uri)
    {
        // Only absolute http or https URIs count. A Windows path such as C:\Game parses as a file
        // URI and so is treated as local.
        return Uri.TryCreate(value, UriKind.Absolute, out uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);
    }

    private static bool IsNetworkError(Exception e)
    {
        // OperationCanceledException counts as a network error, so a request timeout leads to
        // offline handling. An IOException counts only when an inner exception, at any depth, is
        // itself a network error, and never when it is a ChecksumException.
        return e is HttpRequestException or TimeoutException or WebException or OperationCanceledException
            || (e is IOException && e is not ChecksumException
                && e.InnerException != null && IsNetworkError(e.InnerException));
    }

    private static string PlayerMessage(Exception e)
    {
        // The arms are tried in order and the first match wins. The more specific types must stay
        // above IOException.
        return e switch
        {
            ChecksumException => "Un archivo llegó dañado tres veces. Avisa al staff en Discord.",
            InvalidDataException => "La lista de archivos del servidor está dañada. Avisa al staff en Discord.",
            UnauthorizedAccessException => "Windows no deja escribir en la carpeta del juego. Cierra el juego y pulsa Reintentar.",
            IOException => "No se pudo escribir un archivo del juego. Cierra el juego, revisa el espacio en disco y pulsa Reintentar.",
            _ => "Ocurrió un error inesperado.",
        };
    }

    /// <summary>
    /// The main button has one action at a time. Busy disables it, Play and PlayOffline start the
    /// game, and Retry starts a new run.
    /// </summary>
    private enum MainAction
    {
        Busy,
        Play,
        PlayOffline,
        Retry,
    }
}
