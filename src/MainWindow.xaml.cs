/*
 * Runs a one-window tool that watches for a game process, applies a batch of system tweaks,
 * launches the game, and later undoes the tweaks on request. After load, a two-second
 * DispatcherTimer calls CheckFortnite, which locks the launch controls while the game is running.
 * BtnOptimize_Click first snapshots the system, then starts the tweak tasks together and awaits
 * them in a fixed display order. It then picks a server route, launches the game and waits up to
 * 90 seconds for its process. While tweaks are applied, btnDeactivate is visible, and the closing,
 * tray-exit and session-end paths read that visibility to refuse exit or revert. The startup and
 * tray preferences are stored under HKEY_LOCAL_MACHINE.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;
using System.Security.Principal;
using Microsoft.Win32;

namespace FORTNITE_OPTIMIZER
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Created in Window_Loaded, not in the constructor. BtnOptimize_Click stops it for the
        /// whole launch sequence so no tick can overwrite activeFortnitePid or the button state,
        /// and restarts it at the end.
        /// </summary>
        private DispatcherTimer scannerTimer;
        /// <summary>
        /// Zero means no game process was found. CheckFortnite overwrites it on every tick, and the
        /// launch wait loop stops polling as soon as it is non-zero.
        /// </summary>
        private int activeFortnitePid = 0;
        private bool wasForeground = true;
        /// <summary>
        /// Set true when BtnOptimize_Click starts and cleared only at the end of
        /// BtnDeactivate_Click, so it stays true for the whole applied period, not just the launch
        /// sequence.
        /// </summary>
        private bool isOptimizing = false;
        private System.Random rnd = new System.Random();
        /// <summary>
        /// Filled by the network step of the launch sequence. The revert paths pass lastAdapterName
        /// to RevertDnsAsync and skip that call when it is empty or equals "Desconocido".
        /// </summary>
        private string lastBestDns = "";
        private string lastAdapterName = "";

        /// <summary>
        /// Mirrors whether a value named AppName exists under the Run key. LoadSettings sets it and
        /// ToggleStartup_Click flips it.
        /// </summary>
        private bool startupEnabled  = false;
        /// <summary>
        /// When set, closing or minimizing hides the window to the notification area instead of
        /// exiting or minimizing normally.
        /// </summary>
        private bool trayEnabled     = false;
        /// <summary>
        /// Built in InitTrayIcon and shown only while tray mode is on. It is disposed on a real
        /// exit so the icon does not stay in the notification area.
        /// </summary>
        private System.Windows.Forms.NotifyIcon trayIcon;
        private const string AppName = "brinevio optimizer";
        /// <summary>
        /// This is the machine-wide Run key, so writing to it needs elevated rights.
        /// ToggleStartup_Click swallows any failure to write it.
        /// </summary>
        private const string StartupRegKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        public MainWindow()
        {
            InitializeComponent();
            Microsoft.Win32.SystemEvents.SessionEnding += SystemEvents_SessionEnding;
            // InitTrayIcon must run before LoadSettings, because LoadSettings may set
            // trayIcon.Visible and would otherwise find a null icon.
            InitTrayIcon();
            LoadSettings();
        }

        /// <summary>
        /// Logoff or shutdown gives no chance for the async deactivate sequence, so this blocks and
        /// reverts synchronously, but only while tweaks are marked as applied.
        /// </summary>
        private void SystemEvents_SessionEnding(object sender, Microsoft.Win32.SessionEndingEventArgs e)
        {
            if (btnDeactivate.Visibility == Visibility.Visible) RevertAllSynchronously();
        }

        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged with the left button. DragMove only works
            // while that button is held, hence the check.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) this.DragMove();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => this.Close();

        /// <summary>
        /// The checks run in a fixed order. An active optimization cancels the close and warns the
        /// user. Otherwise tray mode cancels the close and hides the window. Otherwise the close
        /// proceeds and the tray icon is disposed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (isOptimizing || btnDeactivate.Visibility == Visibility.Visible)
            {
                e.Cancel = true;
                MessageBox.Show("¡La optimización está activa! Por favor, detén la optimización pulsando el botón rojo antes de cerrar la aplicación.", "Optimización Activa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (trayEnabled)
            {
                e.Cancel = true;
                this.Hide();
                trayIcon.ShowBalloonTip(2000, AppName, "Sigue en la bandeja. Haz doble clic para abrir.", System.Windows.Forms.ToolTipIcon.Info);
            }
            else
            {
                if (btnDeactivate.Visibility == Visibility.Visible) RevertAllSynchronously();
                trayIcon?.Dispose();
            }
        }

        /// <summary>
        /// The tray icon starts hidden with the generic application icon. Its Open item and a
        /// double-click both restore and activate the window; its Exit item performs the real
        /// shutdown.
        /// </summary>
        private void InitTrayIcon()
        {
            trayIcon = new System.Windows.Forms.NotifyIcon();
            trayIcon.Text = AppName;
            trayIcon.Icon = System.Drawing.SystemIcons.Application;
            trayIcon.Visible = false;

            var ctx = new System.Windows.Forms.ContextMenuStrip();
            var openItem = new System.Windows.Forms.ToolStripMenuItem("Abrir brinevio optimizer");
            openItem.Click += (s, e) => { this.Show(); this.WindowState = WindowState.Normal; this.Activate(); };
            var exitItem = new System.Windows.Forms.ToolStripMenuItem("Salir");
            exitItem.Click += (s, e) =>
            {
                // Exit from the tray follows the same rule as Window_Closing: while tweaks are
                // active it refuses, and it brings the window back so the user can press the stop
                // button.
                if (isOptimizing || btnDeactivate.Visibility == Visibility.Visible)
                {
                    MessageBox.Show("¡La optimización está activa! Por favor, detén la optimización pulsando el botón rojo antes de cerrar la aplicación.", "Optimización Activa", MessageBoxButton.OK, MessageBoxImage.Warning);
                    this.Show();
                    this.WindowState = WindowState.Normal;
                    this.Activate();
                    return;
                }
                // trayEnabled is cleared before Shutdown so that Window_Closing does not treat
                // this exit as a hide-to-tray.
                trayEnabled = false;
                if (btnDeactivate.Visibility == Visibility.Visible) RevertAllSynchronously();
                trayIcon.Dispose();
                System.Windows.Application.Current.Shutdown();
            };
            ctx.Items.Add(openItem);
            ctx.Items.Add(new System.Windows.Forms.ToolStripSeparator());
            ctx.Items.Add(exitItem);
            trayIcon.ContextMenuStrip = ctx;
            trayIcon.DoubleClick += (s, e) => { this.Show(); this.WindowState = WindowState.Normal; this.Activate(); };
        }

        /// <summary>
        /// A missing key yields false through the null-conditional calls. Startup counts as on when
        /// the value exists with any content; tray mode counts as on only when the stored string is
        /// exactly "1".
        /// </summary>
        private void LoadSettings()
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StartupRegKey))
                startupEnabled = (k?.GetValue(AppName) != null);
            using (var k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\brinevio"))
                trayEnabled = (k?.GetValue("TrayEnabled")?.ToString() == "1");

            UpdateToggleUI(StartupToggle, StartupDot, startupEnabled);
            UpdateToggleUI(TrayToggle,    TrayDot,    trayEnabled);

            if (trayEnabled) trayIcon.Visible = true;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it. There is no catch here, so a registry write
        /// failure propagates out of ToggleTray_Click.
        /// </summary>
        private void SaveTrayPref(bool enabled)
        {
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\brinevio"))
                k?.SetValue("TrayEnabled", enabled ? "1" : "0");
        }

        /// <summary>
        /// On draws a green track with a white dot aligned right; off draws a dark track with a
        /// grey dot aligned left. The 3-pixel margin keeps the dot off the track edge on whichever
        /// side it sits.
        /// </summary>
        private void UpdateToggleUI(System.Windows.Controls.Border toggleBorder, System.Windows.Shapes.Ellipse dot, bool on)
        {
            if (on)
            {
                toggleBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 180, 80));
                dot.Fill = new SolidColorBrush(System.Windows.Media.Colors.White);
                dot.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                dot.Margin = new Thickness(0, 0, 3, 0);
            }
            else
            {
                toggleBorder.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 10, 64));
                dot.Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));
                dot.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                dot.Margin = new Thickness(3, 0, 0, 0);
            }
        }

        /// <summary>
        /// With tray mode on the window is hidden rather than minimized, so it leaves the taskbar
        /// and is restored from the tray icon.
        /// </summary>
        private void BtnMinimize_Click(object sender, RoutedEventArgs e)
        {
            if (trayEnabled)
            {
                this.Hide();
                trayIcon.ShowBalloonTip(1500, AppName, "Minimizado a la bandeja.", System.Windows.Forms.ToolTipIcon.Info);
            }
            else this.WindowState = WindowState.Minimized;
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingsPopup.IsOpen = !SettingsPopup.IsOpen;
        }

        private void ToggleStartup_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The flag flips before the registry write and the exception is swallowed, so the
            // toggle shows the new state even if the write failed.
            startupEnabled = !startupEnabled;
            try
            {
                using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StartupRegKey, true))
                {
                    if (startupEnabled)
                    {
                        // The assembly path with .dll changed to .exe is only a fallback; the main
                        // module file name replaces it when available. The stored path is quoted
                        // so a path containing spaces stays one command.
                        string appPath = System.Reflection.Assembly.GetExecutingAssembly().Location.Replace(".dll", ".exe");
                        appPath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? appPath;
                        key?.SetValue(AppName, $"\"{appPath}\"");
                    }
                    else
                        key?.DeleteValue(AppName, false);
                }
            }
            catch { }
            UpdateToggleUI(StartupToggle, StartupDot, startupEnabled);
        }

        private void ToggleTray_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The preference is saved immediately, so the next start reads it back in
            // LoadSettings.
            trayEnabled = !trayEnabled;
            trayIcon.Visible = trayEnabled;
            SaveTrayPref(trayEnabled);
            UpdateToggleUI(TrayToggle, TrayDot, trayEnabled);
        }

        /// <summary>
        /// Runs on the calling thread and blocks it. Each async revert is waited on for at most 2
        /// seconds, and a timed-out wait moves on without cancelling the task. Nine waits make a
        /// worst case of about 18 seconds. The single catch means a thrown exception skips every
        /// remaining step.
        /// </summary>
        private void RevertAllSynchronously()
        {
            try
            {
                SystemOptimizer.RevertEpicGamesParametersAsync().Wait(2000);
                GameModeManager.StopGameMode();
                SystemOptimizer.RevertInputLagAsync().Wait(2000);
                SystemOptimizer.RevertBcdeditAsync().Wait(2000);
                SystemOptimizer.RevertCpuUnparkingAsync().Wait(2000);
                SystemOptimizer.RevertPowerPlanAsync().Wait(2000);
                SystemOptimizer.RevertWindowsPerformanceAsync().Wait(2000);
                SystemOptimizer.RevertNvidiaProfileAsync().Wait(2000);
                PingBooster.RemoveFortniteServerRulesAsync().Wait(2000);
                // The DNS revert needs the adapter that SetDnsAsync reported, so it is skipped
                // when no usable adapter name was recorded.
                if (!string.IsNullOrEmpty(lastAdapterName) && lastAdapterName != "Desconocido")
                    PingBooster.RevertDnsAsync(lastAdapterName).Wait(2000);
            }
            catch { }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The UI is translated first, and GameModeManager is initialized before any step can
            // start or stop game mode.
            App.TranslateWindow(this);
            GameModeManager.Initialize();
            // Capturar estado original de Windows ANTES de tocar nada
            TakeSnapshotAsync();

            // The first check runs immediately so the overlay and button are correct before the
            // first two-second tick.
            scannerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            scannerTimer.Tick += (s, ev) => CheckFortnite();
            scannerTimer.Start();
            CheckFortnite();
        }

        /// <summary>
        /// Wraps the non-forced capture so Window_Loaded can start it without awaiting.
        /// </summary>
        private async Task TakeSnapshotAsync()
        {
            await SystemSnapshot.CaptureAsync(force: false);
        }

        private void CheckFortnite()
        {
            // Only the first matching process is used for the PID, so with several instances the
            // tracked one depends on enumeration order.
            Process[] procs = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
            bool open = procs.Length > 0;
            if (open) activeFortnitePid = procs[0].Id;
            else activeFortnitePid = 0;

            if (open)
            {
                FortniteOverlay.Visibility = Visibility.Visible;
                // An alpha of 180 out of 255 dims the card with black at about 70% opacity while
                // the game runs.
                FortniteOverlay.Background = new SolidColorBrush(
                    System.Windows.Media.Color.FromArgb(180, 0, 0, 0));
                lblFortniteStatus.Text = App.T("JUEGO ABIERTO — CIÉRRALO");
                lblFortniteStatus.Foreground = new SolidColorBrush(System.Windows.Media.Colors.OrangeRed);
                FortnitePanel.Cursor = System.Windows.Input.Cursors.No;
            }
            else
            {
                FortniteOverlay.Visibility = Visibility.Collapsed;
                FortnitePanel.Cursor = System.Windows.Input.Cursors.Hand;
            }

            // Mientras optimiza no permitimos relanzar
            if (!isOptimizing)
                btnOptimize.IsEnabled = !open;
        }

        private void FortniteCard_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // The scale only applies if the panel's RenderTransform is already a ScaleTransform;
            // otherwise hovering does nothing. Enter scales by 6% and leave resets to 1.
            if (FortnitePanel.RenderTransform is System.Windows.Media.ScaleTransform t)
            { t.ScaleX = 1.06; t.ScaleY = 1.06; }
        }

        private void FortniteCard_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (FortnitePanel.RenderTransform is System.Windows.Media.ScaleTransform t)
            { t.ScaleX = 1.0; t.ScaleY = 1.0; }
        }

        private void FortniteCard_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            Process[] procs = Process.GetProcessesByName("FortniteClient-Win64-Shipping");
            // Opening the optimize page is refused while the game runs, because launching it again
            // would conflict with the running instance.
            if (procs.FirstOrDefault() != null) return;

            GridGames.Visibility = Visibility.Collapsed;
            GridOptimize.Visibility = Visibility.Visible;

            GridOptimize.Opacity = 1.0;

            btnOptimize.IsEnabled = true;
            btnOptimize.Content = App.T("⚡  LANZAR Y OPTIMIZAR FORTNITE");
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            GridOptimize.Visibility = Visibility.Collapsed;
            GridGames.Visibility    = Visibility.Visible;
            GridGames.Opacity       = 1.0;
        }

        /// <summary>
        /// Sets isOptimizing and stops the scanner before any await, so a second click or a timer
        /// tick cannot interfere with the sequence.
        /// </summary>
        private async void BtnOptimize_Click(object sender, RoutedEventArgs e)
        {
            isOptimizing = true;
            scannerTimer.Stop();

            btnOptimize.IsEnabled   = false;
            btnOptimize.Content     = App.T("⚡  OPTIMIZANDO TODO EL PC...");
            btnDeactivate.Visibility = Visibility.Collapsed;
            panelProgress.Visibility = Visibility.Visible;
            progressBar.Value        = 0;

            // ── SNAPSHOT: guardar estado original ANTES de optimizar ──────────
            btnOptimize.Content = App.T("📸  Guardando estado del sistema...");
            // The forced snapshot is awaited before any tweak starts, so what it records is the
            // pre-change state that the revert paths restore.
            await SystemSnapshot.CaptureAsync(force: true);
            // ─────────────────────────────────────────────────────────────────

            lblStep0.Text = App.T("⏳  1. CPU — Desafixando núcleos + Temporizadores");
            lblStep1.Text = App.T("⏳  2. Input Lag 0ms + BCD Boot");
            lblStep2.Text = App.T("⏳  3. Windows — 0 Telemetría + Plan de energía");
            lblStep3.Text = App.T("⏳  4. Red — DNS AWS + Parámetros Epic Games");
            lblStep4.Text = App.T("⏳  5. Limpieza de caché — Lanzando Fortnite...");
            lblStep5.Text = App.T("⏳  6. Seleccionando mejor ruta...");
            lblStep6.Text = App.T("⏳  7. Texturas Plastilina (Nvidia Profile Inspector)");
            // All seven labels are greyed, then six turn white because those steps start together.
            // lblStep5 stays grey until the server-selection phase.
            foreach (var lbl in new[] { lblStep0, lblStep1, lblStep2, lblStep3, lblStep4, lblStep5, lblStep6 })
                lbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));

            foreach (var lbl in new[] { lblStep0, lblStep1, lblStep2, lblStep3, lblStep4, lblStep6 })
                lbl.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);

            progressBar.Value = 10;
            // These tasks are all started here and run at the same time. The awaits below only fix
            // the order in which labels update: if the network task finishes first, its label
            // still waits for the CPU, input, Windows and GPU tasks.
            var taskCpu    = Task.WhenAll(SystemOptimizer.CpuUnparkingAsync(), SystemOptimizer.OptimizeBcdeditAsync());
            var taskInputLag = SystemOptimizer.OptimizeInputLagAsync();
            var taskWindows  = Task.WhenAll(SystemOptimizer.SetHighPerformancePowerPlanAsync(), SystemOptimizer.OptimizeWindowsPerformanceAsync());
            var taskNet      = Task.WhenAll(
                Task.Run(async () =>
                {
                    lastBestDns = await PingBooster.FindBestDnsAsync();
                    lastAdapterName = await PingBooster.SetDnsAsync(lastBestDns);
                }),
                SystemOptimizer.ApplyEpicGamesParametersAsync()
            );
            var taskNvidia = SystemOptimizer.OptimizeNvidiaProfileAsync();  // NVPI

            await taskCpu;
            MarkStepDone(lblStep0, "✅  1. CPU — Núcleos liberados + Temporizadores");
            progressBar.Value = 30;
            await taskInputLag;
            MarkStepDone(lblStep1, "✅  2. Input Lag 0ms + BCD Boot");

            progressBar.Value = 45;
            await taskWindows;
            MarkStepDone(lblStep2, "✅  3. Windows — 0 Telemetría + Alto Rendimiento");

            progressBar.Value = 60;
            await taskNvidia;
            MarkStepDone(lblStep6, "✅  7. Texturas plastilina aplicadas (NVPI)");

            progressBar.Value = 75;
            await taskNet;
            // When no DNS server was chosen, the step label shows a generic text instead of an
            // empty address.
            string dn = string.IsNullOrEmpty(lastBestDns) ? "DNS optimizado" : lastBestDns;
            MarkStepDone(lblStep3, $"✅  4. Red — DNS → {dn}  |  Epic Params ✓");

            progressBar.Value = 88;
            // Temp cleanup and the DNS cache flush start only after the network task has finished,
            // so the flush comes after the DNS change.
            var taskClean = Task.WhenAll(
                SystemOptimizer.ClearTempAsync(),
                SystemOptimizer.FlushDnsAsync()
            );

            lblStep4.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            await taskClean;
            MarkStepDone(lblStep4, "✅  5. Caché limpia");

            progressBar.Value = 92;

            lblStep5.Text = App.T("🌐  6. Seleccionando la mejor ruta para el servidor de Fortnite...");
            lblStep5.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Yellow);
            // Returns the route name, the host to keep allowed, and its ping in milliseconds for
            // display.
            var (serverName, serverHost, pingMs) = await PingBooster.FindBestFortniteServerAsync();
            lblStep5.Text = $"🌐  6. Ruta óptima: {serverName} ({pingMs}ms) — Aplicando Firewall...";
            lblStep5.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Cyan);

            // Bloqueo firewall de los demás servidores habilitado
            await PingBooster.EnforceFortniteServerRulesAsync(serverHost);
            
            lblStep5.Text = $"🌐  6. Ruta óptima: {serverName} ({pingMs}ms) — Lanzando...";
            await Task.Delay(1500); // Pausa para que el jugador lea

            progressBar.Value = 95;

            // A launcher protocol URI that carries the game's command-line arguments. Starting it
            // through the shell lets the registered protocol handler open it.
            string launchArgs = "com.epicgames.launcher://apps/Fortnite?action=launch&silent=true" +
                                "&launchArgs=-NOSPLASH -NOTEXTURESTREAMING -USEALLAVAILABLECORES " +
                                "-noverifygc -NoVerifyGC -dx12 -FullscreenMode=0 -PREFERREDPROCESSOR=4 -d3d12 -noPSO -limitClientConfig=0";
            try { Process.Start(new ProcessStartInfo(launchArgs) { UseShellExecute = true }); }
            catch
            {
                // If the shell launch throws, the launcher executable under the local application
                // data folder is started directly. If that file is missing, nothing is launched
                // and the wait loop below runs out its 90 seconds.
                string exe = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"EpicGamesLauncher\Portal\Binaries\Win64\EpicGamesLauncher.exe");
                if (System.IO.File.Exists(exe))
                    Process.Start(new ProcessStartInfo(exe, @"--com.epicgames.launcher://apps/Fortnite?action=launch") { UseShellExecute = false });
            }

            // Polls once per second for up to 90 seconds. Every fifth second (5, 10, 15…) the
            // label shows the elapsed wait.
            int waited = 0;
            while (activeFortnitePid == 0 && waited < 90)
            {
                await Task.Delay(1000);
                waited++;
                var proc = Process.GetProcessesByName("FortniteClient-Win64-Shipping").FirstOrDefault();
                if (proc != null) { activeFortnitePid = proc.Id; break; }
                if (waited % 5 == 0)
                    Dispatcher.Invoke(() => lblStep5.Text = $"🚀  6. Esperando Fortnite... ({waited}s)");
            }

            // Game mode needs a PID, so it starts only if the process appeared. The step is marked
            // done either way.
            if (activeFortnitePid != 0)
            {
                GameModeManager.StartGameMode(activeFortnitePid);
                MarkStepDone(lblStep5, "✅  6. Fortnite lanzado con prioridad TIEMPO REAL 🎮");
            }
            else
                MarkStepDone(lblStep5, "✅  6. Caché limpia — Fortnite iniciado 🎮");

            progressBar.Value = 100;
            // Showing btnDeactivate marks tweaks as applied for the close, tray-exit and
            // session-end paths. isOptimizing stays true until deactivation.
            btnOptimize.Visibility   = Visibility.Collapsed;
            btnDeactivate.Visibility = Visibility.Visible;
            scannerTimer.Start();
        }

        /// <summary>
        /// Shared finish for the launch steps: it replaces the whole label text and colors it lime
        /// green.
        /// </summary>
        private void MarkStepDone(System.Windows.Controls.TextBlock label, string text)
        {
            label.Text = text;
            label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.LimeGreen);
        }

        /// <summary>
        /// The reverts run one after another, each through ExecuteStep, in this order: launcher
        /// parameters, input lag and boot settings, game mode and CPU, power plan and Windows, then
        /// firewall and DNS, then GPU profile. Only six steps exist, so lblStep6 is blanked.
        /// </summary>
        private async void BtnDeactivate_Click(object sender, RoutedEventArgs e)
        {
            btnDeactivate.IsEnabled = false;
            btnDeactivate.Content   = App.T("🛑  RESTAURANDO...");
            panelProgress.Visibility = Visibility.Visible;
            progressBar.Value = 0;
            lblStep0.Text = App.T("⏳  1. Eliminando comandos del lanzador Epic Games");
            lblStep1.Text = App.T("⏳  2. Restableciendo latencia y temporizadores (Windows)");
            lblStep2.Text = App.T("⏳  3. Devolviendo procesos y CPU a estado normal");
            lblStep3.Text = App.T("⏳  4. Restaurando plan de energía y Windows");
            lblStep4.Text = App.T("⏳  5. Revirtiendo DNS y vaciando caché");
            lblStep5.Text = App.T("⏳  6. Restaurando Texturas Nvidia");
            lblStep6.Text = "";
            foreach (var lbl in new[] { lblStep0, lblStep1, lblStep2, lblStep3, lblStep4, lblStep5, lblStep6 })
                lbl.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(85, 85, 85));

            await ExecuteStep(lblStep0, 20, async () => { await SystemOptimizer.RevertEpicGamesParametersAsync(); });
            await ExecuteStep(lblStep1, 40, async () => { await SystemOptimizer.RevertInputLagAsync(); await SystemOptimizer.RevertBcdeditAsync(); });
            await ExecuteStep(lblStep2, 60, async () => { GameModeManager.StopGameMode(); await SystemOptimizer.RevertCpuUnparkingAsync(); });
            await ExecuteStep(lblStep3, 80, async () => { await SystemOptimizer.RevertPowerPlanAsync(); await SystemOptimizer.RevertWindowsPerformanceAsync(); });
            await ExecuteStep(lblStep4, 90, async () => {
                await PingBooster.RemoveFortniteServerRulesAsync(); // Libera firewall
                if (!string.IsNullOrEmpty(lastAdapterName) && lastAdapterName != "Desconocido")
                    await PingBooster.RevertDnsAsync(lastAdapterName);
            });
            await ExecuteStep(lblStep5, 100, async () => { await SystemOptimizer.RevertNvidiaProfileAsync(); });

            // Cerrar Fortnite y launchers para que al relanzar no queden restos
            try
            {
                // Each kill has its own try, so failing to end one process does not stop the
                // others from being ended.
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("FortniteClient-Win64-Shipping"))
                { try { p.Kill(); } catch { } }
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("FortniteLauncher"))
                { try { p.Kill(); } catch { } }
                foreach (var p in System.Diagnostics.Process.GetProcessesByName("EpicGamesLauncher"))
                { try { p.Kill(); } catch { } }
            }
            catch { }

            // Borrar caché de Nvidia tras cerrar el juego
            await SystemOptimizer.ClearNvidiaCacheAsync();

            // Resets the applied-state flags so closing and the launch button behave normally
            // again.
            isOptimizing = false;
            wasForeground = true;
            panelProgress.Visibility = Visibility.Collapsed;
            btnDeactivate.Visibility = Visibility.Collapsed;
            btnDeactivate.Content    = App.T("🛑  DETENER OPTIMIZACIÓN");
            btnDeactivate.IsEnabled  = true;

            // El estado original ya fue restaurado — el snapshot ya no hace falta
            SystemSnapshot.DeleteFromDisk();

            btnOptimize.Visibility = Visibility.Visible;
            btnOptimize.Content    = App.T("⚡  LANZAR Y OPTIMIZAR");
            // CheckFortnite resyncs the button and overlay with the game process, which was just
            // killed. BtnBack_Click ignores its arguments, so nulls are passed.
            CheckFortnite();

            // Volvemos a la pantalla de juegos automaticamente
            BtnBack_Click(null, null);
        }

        /// <summary>
        /// Turns the label white, runs the action, then holds for 900 ms so each step stays
        /// readable. It swaps the ⏳ marker for ✅ in the existing text and sets the bar to the given
        /// value, for example 20, 40, 60, 80, 90, then 100.
        /// </summary>
        private async Task ExecuteStep(System.Windows.Controls.TextBlock label, int progress, Func<Task> action)
        {
            label.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            await action();
            await Task.Delay(900);
            label.Text = label.Text.Replace("⏳", "✅");
            label.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 220, 100));
            progressBar.Value = progress;
        }

        /// <summary>
        /// Pings three regional hosts one after another, each for up to 1.5 seconds, and shows the
        /// time, or N/A for values of 999 or more. It picks the lowest time, highlights the winner,
        /// holds for 2 seconds, then applies the geographic firewall filter by the winner's name.
        /// </summary>
        private async Task RunPingAnalysisAsync()
        {
            pingAnalyzerPanel.Visibility = Visibility.Visible;
            lblPingParis.Text = App.T("🇫🇷 París (Francia): Calculando...");
            lblPingLondon.Text = App.T("🇬🇧 Londres (UK): Calculando...");
            lblPingFrankfurt.Text = App.T("🇩🇪 Frankfurt (Alemania): Calculando...");
            lblPingParis.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136));
            lblPingLondon.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136));
            lblPingFrankfurt.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(136, 136, 136));

            long pingParis = await PingServerAsync("dynamodb.eu-west-3.amazonaws.com");
            lblPingParis.Text = "🇫🇷 París (Francia): " + (pingParis < 999 ? pingParis.ToString() : "N/A") + " ms";
            
            long pingLondon = await PingServerAsync("dynamodb.eu-west-2.amazonaws.com");
            lblPingLondon.Text = "🇬🇧 Londres (UK): " + (pingLondon < 999 ? pingLondon.ToString() : "N/A") + " ms";

            long pingFrankfurt = await PingServerAsync("dynamodb.eu-central-1.amazonaws.com");
            lblPingFrankfurt.Text = "🇩🇪 Frankfurt (Alemania): " + (pingFrankfurt < 999 ? pingFrankfurt.ToString() : "N/A") + " ms";

            // Determinar ganador
            long minPing = Math.Min(pingParis, Math.Min(pingLondon, pingFrankfurt));
            string winner = "";
            // Ties go to Frankfurt, then London, then Paris. For example, Paris 30, London 30 and
            // Frankfurt 40 gives London. If all three fail, all return 999 and Frankfurt wins.
            if (pingFrankfurt == minPing) {
                winner = "Frankfurt";
            } else if (pingLondon == minPing) {
                winner = "London";
            } else {
                winner = "Paris";
            }

            if (winner == "Paris") lblPingParis.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            if (winner == "London") lblPingLondon.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
            if (winner == "Frankfurt") lblPingFrankfurt.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);

            // Pausa dramática para que el usuario vea los resultados
            await Task.Delay(2000);
            pingAnalyzerPanel.Visibility = Visibility.Collapsed;

            // Aplicar reglas de firewall
            await PingBooster.ApplyGeoFilterAsync(winner);
            lblStep0.Text = "⏳  1. Ruta elegida: " + winner;
        }

        /// <summary>
        /// Runs the blocking Ping.Send on a pool thread with a 1500 ms timeout. It returns the
        /// round-trip time on success and 999 on any other status or any exception. A successful
        /// reply between 999 and 1500 ms is therefore also shown as N/A.
        /// </summary>
        private async Task<long> PingServerAsync(string host)
        {
            return await Task.Run(() =>
            {
                try
                {
                    using (var pinger = new System.Net.NetworkInformation.Ping())
                    {
                        var reply = pinger.Send(host, 1500);
                        if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            return reply.RoundtripTime;
                    }
                }
                catch { }
                
                // Timeout si falla o tarda más de 1.5s → se le da muy mal score
                return 999;
            });
        }
    }
}
