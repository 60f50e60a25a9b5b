/*
 * Hosts the app's single window. It sizes the window to its content, hides it to the
 * notification-area icon when it is closed, and builds the mode menu in code. The constructor
 * wires layout and view-model events into QueueFit, which merges bursts of changes into one
 * low-priority FitToContent pass. FitToContent measures the body and status bar at a fixed width
 * and converts them to pixels with the window's DPI. It then moves or resizes the window inside
 * the work area. OnLoaded runs once: it applies the dark chrome, attaches the view model to the
 * dispatcher and starts its initialisation. _allowClose and _trayReady decide whether a close
 * hides the window or ends the process.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using H.NotifyIcon;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;
using XtremLight.ViewModels;
using XtremLight.Views;

namespace XtremLight
{
    /// <summary>
    ///   Fenêtre unique, sobre, à la titlebar sombre.
    ///
    ///   La fenêtre se redimensionne d'elle-même : au contenu et aux panels présents. Plus grande que
    ///   l'affichage, le contenu défile. Fermée, elle se masque et l'icône de la barre des tâches
    ///   prend le relais.
    /// </summary>
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// Fixed content width in device-independent pixels. The body and status bar are measured
        /// at this width, and the window width is this value times the DPI scale.
        /// </summary>
        private const double ContentWidthDip = 400;
        /// <summary>
        /// Set once a real exit is under way, so the Closing handler lets the close through instead
        /// of hiding the window.
        /// </summary>
        private bool _allowClose;
        /// <summary>
        /// True only when ConfigureTray managed to load the tray icon; without it, closing the
        /// window quits the app.
        /// </summary>
        private bool _trayReady;
        private bool _started;
        /// <summary>
        /// False until the first MoveAndResize, so only the first fit centres the window.
        /// </summary>
        private bool _placed;
        /// <summary>
        /// Set while a fit is waiting on the dispatcher, so further triggers before it runs add
        /// nothing.
        /// </summary>
        private bool _fitQueued;

        public MainWindow(MainViewModel viewModel)
        {
            AppTrace.Step("MainWindow constructeur");
            ViewModel = viewModel;
            InitializeComponent();
            AppTrace.Step("MainWindow XAML prêt");
            Title = AppInfo.ProductName;

            // ConfigureWindow and ConfigureTray both run before Loaded, so the close handler and
            // _trayReady are in place before the user can close the window.
            ConfigureWindow();

            // Le contenu grandit ou rétrécit sans changer sa largeur : on ajuste
            // la hauteur de la fenêtre, pour qu'elle suive le nombre d'éléments.
            PageBody.SizeChanged += (_, _) => QueueFit();

            // Le statut peut passer sur plusieurs lignes à la largeur voulue.
            StatusBar.SizeChanged += (_, _) => QueueFit();

            // Déplier ou replier les plans change la hauteur du contenu.
            PlansExpander.Expanding += (_, _) => QueueFit();
            PlansExpander.Collapsed += (_, _) => QueueFit();

            ViewModel.PropertyChanged += (_, args) =>
            {
                // Only opening or closing the status changes the height, so other property changes
                // are ignored.
                if (args.PropertyName == nameof(MainViewModel.StatusOpen)) QueueFit();
            };

            ConfigureTray();
            AppTrace.Step("MainWindow prêt");

            // Loaded is taken from the root content, so the code that needs a laid-out tree and a
            // window handle waits until then.
            if (Content is FrameworkElement root) root.Loaded += OnLoaded;
        }

        public MainViewModel ViewModel { get; }

        public string VersionLabel => $"{AppInfo.ProductName} {AppInfo.Version}";

        // Fonctions appelées par les {x:Bind} du XAML.
        public InfoBarSeverity SeverityOf(bool isError) =>
            isError ? InfoBarSeverity.Error : InfoBarSeverity.Informational;

        public Visibility ShowWhen(bool visible) =>
            visible ? Visibility.Visible : Visibility.Collapsed;

        // ---------------------------------------------------------------- events

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again if the tree is reloaded; the guard keeps the view model from
            // being attached and initialised twice.
            if (_started) return;
            _started = true;
            AppTrace.Step("Loaded");
            ApplyDarkChrome();
            AppTrace.Step("Chrome sombre posé");
            QueueFit();
            // The view model gets the UI dispatcher before InitializeAsync starts. The task is not
            // awaited, so Loaded returns at once.
            ViewModel.AttachUi(DispatcherQueue);
            AppTrace.Step("Horloge attachée");
            _ = ViewModel.InitializeAsync();
        }

        private void ConfigureWindow()
        {
            if (AppWindow.Presenter is OverlappedPresenter presenter)
            {
                // Une fenêtre d'état n'a ni zoom ni redimensionnement : elle se met à la taille du contenu.
                presenter.IsMaximizable = false;
                presenter.IsResizable = false;
                // These minimums are in the presenter's units, while FitToContent enforces its own
                // floor of 220 dip scaled to pixels.
                presenter.PreferredMinimumWidth = 360;
                presenter.PreferredMinimumHeight = 220;
            }

            // L'icône de la fenêtre vient du fichier posé à côté de l'exécutable.
            string windowIcon = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            // Without the file, the window keeps its default icon and nothing fails.
            if (File.Exists(windowIcon)) AppWindow.SetIcon(windowIcon);

            AppWindow.Closing += (_, args) =>
            {
                AppTrace.Step($"Fermeture demandée allowClose={_allowClose} barre={_trayReady}");
                // An exit that is already under way (ExitApplication or the no-tray branch) closes
                // normally.
                if (_allowClose) return;

                // Fermer la fenêtre ne doit pas fermer l'appli : sans icône de barre
                // des tâches pour la reprendre, on quitte vraiment.
                if (!_trayReady)
                {
                    // The flag is raised before Shutdown, and args.Cancel is left false, so this
                    // close completes and ends the window.
                    _allowClose = true;
                    ViewModel.Shutdown();
                    return;
                }

                // Cancelling and hiding keeps the process and the tray icon alive; ShowFromTray
                // brings the window back.
                args.Cancel = true;
                AppWindow.Hide();
                AppTrace.Step("Fenêtre masquée, le processus reste");
            };
        }

        /// <summary>
        ///   Ajuste la hauteur de la fenêtre au contenu, statut compris. Elle grandit avec
        ///   le nombre d'éléments et rétrécit avec, jusqu'à la zone de travail si la place manque.
        /// </summary>
        private void QueueFit()
        {
            // A fit is already queued, and it will measure the latest layout anyway.
            if (_fitQueued) return;
            _fitQueued = true;

            // Après la mise en page en cours, à basse priorité.
            DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () =>
            {
                // The flag is cleared before fitting, so size changes caused by this fit can queue
                // one more pass.
                _fitQueued = false;
                FitToContent();
            });
        }

        private void FitToContent()
        {
            var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary);
            // Without a display area there is no work area to clamp against, so the window is left
            // as it is.
            if (area is null) return;

            // Hauteur voulue du contenu à la largeur fixe, puis celle de l'InfoBar si elle est ouverte.
            PageBody.Measure(new Size(ContentWidthDip, double.PositiveInfinity));
            double bodyH = PageBody.DesiredSize.Height;
            double statusH = 0;
            if (StatusBar.IsOpen)
            {
                StatusBar.Measure(new Size(ContentWidthDip, double.PositiveInfinity));
                // Before the InfoBar's first layout both values can be near zero; in that case 48
                // dip is assumed so the open status still gets room.
                statusH = Math.Max(StatusBar.DesiredSize.Height, StatusBar.ActualHeight);
                if (statusH < 1) statusH = 48;
            }

            // DPI du moniteur de la fenêtre : les tailles WinUI sont en dip.
            nint handle = WindowNative.GetWindowHandle(this);
            // Example: a monitor at 144 DPI gives 1.5. Values under 96 are held at 1, so the
            // window is never scaled down.
            double dpiScale = Math.Max(1, GetDpiForWindow(handle) / 96.0);

            // La bordure : entre la taille du client et celle de la fenêtre, avec une valeur de repli.
            int chromeH = AppWindow.Size.Height - AppWindow.ClientSize.Height;
            // If the frame height reads under 8 px, 32 dip scaled to the DPI is used instead, e.g.
            // 48 px at 1.5.
            if (chromeH < 8) chromeH = (int)Math.Round(32 * dpiScale);

            // The height is capped to the work area minus the frame and a 16 px margin, but is
            // never less than 160 px.
            int maxHeight = Math.Max(160, area.WorkArea.Height - chromeH - 16);
            // Example at scale 1.5: a body of 500 dip with no status gives 750 px. The floor is
            // 330 px, and a 1040 px work area with a 48 px frame caps it at 976 px, so the result
            // stays 750.
            int desiredHeight = (int)Math.Ceiling((bodyH + statusH) * dpiScale);
            desiredHeight = Math.Clamp(desiredHeight, (int)Math.Ceiling(220 * dpiScale), maxHeight);
            // The scroll viewer is given the space left after the status. In the example that is
            // 750 / 1.5 − 0 = 500 dip, so the body fits exactly. When the cap cuts the height, the
            // viewer shrinks and the body scrolls.
            PageScroll.MaxHeight = Math.Max(120, desiredHeight / dpiScale - statusH);

            // The width does not depend on the content: 400 dip, i.e. 600 px at scale 1.5.
            int width = (int)Math.Ceiling(ContentWidthDip * dpiScale);
            int height = desiredHeight + chromeH;

            // Au premier placement, la fenêtre se centre ; ensuite, les agrandissements ne la déplacent plus.
            var pos = AppWindow.Position;
            // The first placement centres the window in the work area; later fits keep the current
            // top-left corner.
            int x = _placed ? pos.X : area.WorkArea.X + Math.Max(0, (area.WorkArea.Width - width) / 2);
            int y = _placed ? pos.Y : area.WorkArea.Y + Math.Max(0, (area.WorkArea.Height - height) / 2);

            int bottom = area.WorkArea.Y + area.WorkArea.Height;
            // A window that has grown past the bottom of the work area is moved up, but never
            // above its top.
            if (y + height > bottom) y = Math.Max(area.WorkArea.Y, bottom - height);
            if (x + width > area.WorkArea.X + area.WorkArea.Width)
            {
                x = Math.Max(area.WorkArea.X, area.WorkArea.X + area.WorkArea.Width - width);
            }

            var size = AppWindow.Size;
            // Bounds within 4 px of the current ones are treated as unchanged, so the fits
            // triggered by this window's own size changes stop here.
            if (_placed
                && Math.Abs(size.Width - width) < 4 && Math.Abs(size.Height - height) < 4
                && Math.Abs(pos.X - x) < 4 && Math.Abs(pos.Y - y) < 4)
            {
                return;
            }
            AppWindow.MoveAndResize(new RectInt32(x, y, width, height));
            _placed = true;
        }

        private void ConfigureTray()
        {
            // The tray's click command and its context flyout are set here. The icon loads last,
            // so _trayReady becomes true only once it succeeds.
            Tray.ContextMenuMode = ContextMenuMode.ActiveWindow;

            // Le clic gauche ouvre la fenêtre, le clic droit le petit menu.
            Tray.LeftClickCommand = new RelayCommand(ShowFromTray);

            var menu = new MenuFlyout();
            menu.Items.Add(CommandItem("Ouvrir", ShowFromTray));
            menu.Items.Add(CommandItem("Quitter", ExitApplication));
            Tray.ContextFlyout = menu;

            // L'icône vient du .ico livré avec l'appli ; sans lui, pas d'icône de barre.
            string iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "app.ico");
            try
            {
                // A missing file is raised as an exception, so it takes the same path as an icon
                // that fails to load: _trayReady false and a trace line.
                if (!File.Exists(iconPath)) throw new FileNotFoundException("Icône absente.", iconPath);
                Tray.Icon = new System.Drawing.Icon(iconPath);
                _trayReady = true;
                AppTrace.Step("Icône de barre posée");
            }
            catch (Exception e)
            {
                _trayReady = false;
                AppTrace.Step("Icône de barre impossible " + e.Message);
            }
        }

        /// <summary>
        /// The event handler is async void because the dialog is awaited.
        /// </summary>
        private async void OnRenameClick(object sender, RoutedEventArgs e)
        {
            // L'élément du sous-menu porte l'item de panel : son DataContext dit quel panel renommer.
            if ((sender as FrameworkElement)?.DataContext is not PanelItem panel) return;

            string? name = await RenameDialog.ShowAsync(Root, panel.Title);
            // A null name means the dialog was dismissed, and the nickname is left alone.
            if (name is not null) ViewModel.RememberNickname(panel, name);
        }

        private void OnModesOpening(object sender, object e)
        {
            // The list is rebuilt each time the flyout opens, so it shows the current contents of
            // ViewModel.Modes.
            ModeList.Children.Clear();

            var icons = new FontFamily("Segoe Fluent Icons");
            // The row and pencil styles are looked up in the root content's resources, not in the
            // application's.
            var rowStyle = (Style)((FrameworkElement)Content).Resources["MenuRow"];
            var pencilStyle = (Style)((FrameworkElement)Content).Resources["PencilButton"];

            foreach (var mode in ViewModel.Modes)
            {
                ModeList.Children.Add(ModeRow(mode, icons, rowStyle, pencilStyle));
            }

            // A thin, semi-transparent white line separates the modes from the Add entry.
            ModeList.Children.Add(new Border
            {
                Height = 1,
                Margin = new Thickness(8, 4, 8, 4),
                Opacity = 0.35,
                Background = new SolidColorBrush(ColorHelper.FromArgb(255, 255, 255, 255)),
            });

            var add = new Button { Style = rowStyle, Content = ModeLabel(icons, "\uE710", "Ajouter") };
            add.Click += async (_, _) =>
            {
                // The flyout is hidden before the dialog is awaited.
                ModeFlyout.Hide();

                ModeFormResult? result =
                    await ModeFormDialog.ShowAsync(Root, "Nouveau mode", ViewModel.NewModeDraft(), allowDelete: false);
                // The Draft check also covers a dismissed dialog, since result is then null and
                // nothing is added.
                if (result?.Draft is null) return;

                await ViewModel.AddDefinedModeAsync(result.Value.Draft);
            };
            ModeList.Children.Add(add);
        }

        /// <summary>
        ///   Une ligne du menu : le mode, puis, pour un mode défini par l'utilisateur, son crayon
        ///   à bordure qui ouvre le formulaire de modification.
        /// </summary>
        private FrameworkElement ModeRow(ModeEntry mode, FontFamily icons, Style rowStyle, Style pencilStyle)
        {
            // Every mode gets a button that applies it by id.
            var apply = new Button { Style = rowStyle, Content = ModeLabel(icons, mode.Glyph, mode.Name) };
            apply.HorizontalAlignment = HorizontalAlignment.Stretch;
            apply.Click += async (_, _) =>
            {
                ModeFlyout.Hide();
                await ViewModel.ApplyModeAsync(mode.Id);
            };

            // Only user modes whose id is "user:" followed by a parseable Guid get a pencil; any
            // other mode returns the apply button alone.
            if (!mode.IsUser || !Guid.TryParse(mode.Id["user:".Length..], out Guid userId)) return apply;

            var edit = new Button
            {
                Style = pencilStyle,
                Content = new FontIcon
                {
                    FontFamily = icons,
                    Glyph = "\uE70F",
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };

            OutlinePencil(edit);

            // Le crayon est fin : son tooltip le dit clairement.
            ToolTipService.SetToolTip(edit, "Modifier");
            edit.Click += async (_, _) =>
            {
                ModeFlyout.Hide();

                // A null draft means the user mode can no longer be found, so no dialog opens.
                ModeDraft? draft = ViewModel.ModeDraftFor(userId);
                if (draft is null) return;

                ModeFormResult? result =
                    await ModeFormDialog.ShowAsync(Root, "Modifier le mode", draft, allowDelete: true);
                if (result is null) return;

                // Delete takes priority; otherwise a returned draft replaces the mode, and a
                // result with neither changes nothing.
                if (result.Value.Delete)
                {
                    ViewModel.DeleteUserPreset(userId);
                }
                else if (result.Value.Draft is { } edited)
                {
                    await ViewModel.UpdateDefinedModeAsync(userId, edited);
                }
            };

            var row = new Grid();
            // The star column lets the stretched apply button take the free width, and the auto
            // column keeps the pencil at its own size on the right.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(edit, 1);
            row.Children.Add(apply);
            row.Children.Add(edit);
            return row;
        }

        /// <summary>
        ///   Fond transparent, bordure claire : le crayon des modes, plus discret que le bouton du thème.
        /// </summary>
        private static void OutlinePencil(Button button)
        {
            // These brushes are put in the button's own Resources, so they override the theme keys
            // for this button only. They give a transparent background, faint white fills on hover
            // and press, and a mostly opaque white border in every state.
            var clear = new SolidColorBrush(ColorHelper.FromArgb(0, 0, 0, 0));
            var edge = new SolidColorBrush(ColorHelper.FromArgb(210, 255, 255, 255));
            var hover = new SolidColorBrush(ColorHelper.FromArgb(28, 255, 255, 255));
            var pressed = new SolidColorBrush(ColorHelper.FromArgb(48, 255, 255, 255));

            button.Resources["ButtonBackground"] = clear;
            button.Resources["ButtonBackgroundPointerOver"] = hover;
            button.Resources["ButtonBackgroundPressed"] = pressed;
            button.Resources["ButtonBackgroundDisabled"] = clear;
            button.Resources["ButtonBorderBrush"] = edge;
            button.Resources["ButtonBorderBrushPointerOver"] = edge;
            button.Resources["ButtonBorderBrushPressed"] = edge;
            button.Resources["ButtonBorderBrushDisabled"] = edge;
            button.Resources["ButtonBorderThemeThickness"] = new Thickness(1);
        }

        /// <summary>
        /// Builds the icon-and-text content shared by the mode rows and the Add entry.
        /// </summary>
        private static StackPanel ModeLabel(FontFamily icons, string glyph, string text)
        {
            var label = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
            label.Children.Add(new FontIcon { FontFamily = icons, Glyph = glyph, FontSize = 16 });
            label.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
            return label;
        }

        private async void OnAddSchedule(object sender, RoutedEventArgs e)
        {
            // Passing null as the current schedule opens the dialog for a new one. The panel list
            // is a snapshot taken when the dialog opens.
            var schedule = await ScheduleDialog.ShowAsync(Root, null, ViewModel.Panels.ToList());
            if (schedule is not null) ViewModel.AddOrReplaceSchedule(schedule);
        }

        private async void OnEditSchedule(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is not ScheduleRow row) return;

            var current = ViewModel.FindSchedule(row.Id);
            // The row can outlive its schedule; without a match there is nothing to edit.
            if (current is null) return;

            var edited = await ScheduleDialog.ShowAsync(Root, current, ViewModel.Panels.ToList());
            // The same AddOrReplaceSchedule call serves both new and edited schedules.
            if (edited is not null) ViewModel.AddOrReplaceSchedule(edited);
        }

        private void OnDeleteSchedule(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is ScheduleRow row) ViewModel.RemoveSchedule(row.Id);
        }

        /// <summary>
        /// The returned task is discarded, so the handler does not wait for the refresh.
        /// </summary>
        private void OnRefreshClick(object sender, RoutedEventArgs e) => ViewModel.RefreshAsync();

        // ---------------------------------------------------------------- window & tray

        public void ShowFromTray()
        {
            // Show only makes the hidden window visible; Activate then brings it to the
            // foreground.
            AppWindow.Show();
            Activate();
        }

        private void ExitApplication()
        {
            AppTrace.Step("Quitter demandé");
            // A second Quit while an exit is under way does nothing.
            if (_allowClose) return;
            // The flag is raised before Close, so the Closing handler lets this close through
            // instead of hiding the window.
            _allowClose = true;
            ViewModel.Shutdown();

            // A failure while removing the tray icon is only traced, so the exit still continues.
            try { Tray.Dispose(); }
            catch (Exception e) { AppTrace.Step("Retrait de l'icône " + e.Message); }

            Close();
            // The process ends here, whatever else is still running.
            Environment.Exit(0);
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(nint hwnd);

        /// <summary>
        /// The XamlRoot of the content is what the dialogs need to be shown in this window.
        /// </summary>
        private Microsoft.UI.Xaml.XamlRoot Root => ((FrameworkElement)Content).XamlRoot;

        private void ApplyDarkChrome()
        {
            AppTrace.Step("ApplyDarkChrome début");

            // Cadre DWM sombre, puis titlebar : ardoise #202020, survol #333333, appui #454545.
            nint hwnd = WindowNative.GetWindowHandle(this);
            int dark = 1;
            // The dark flag is sent under two attribute ids. The return codes only go to the
            // trace, and nothing below depends on them.
            int darkResult = DwmSetWindowAttribute(hwnd, 20, ref dark, Marshal.SizeOf<int>());
            AppTrace.Step($"DWM 20 = {darkResult}");
            int legacyDarkResult = DwmSetWindowAttribute(hwnd, 19, ref dark, Marshal.SizeOf<int>());
            AppTrace.Step($"DWM 19 = {legacyDarkResult}");

            Color ardoise = Color.FromArgb(0xFF, 0x20, 0x20, 0x20);
            Color arete = Color.FromArgb(0xFF, 0x33, 0x33, 0x33);
            Color bouton = Color.FromArgb(0xFF, 0x45, 0x45, 0x45);
            Color blanc = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF);
            Color gris = Color.FromArgb(0xFF, 0xA0, 0xA0, 0xA0);

            // Title bar colours: the title and buttons use the slate colour, with white text when
            // active and grey when inactive, and hover and press use lighter greys.
            var title = AppWindow.TitleBar;
            title.BackgroundColor = ardoise;
            title.ForegroundColor = blanc;
            title.InactiveBackgroundColor = ardoise;
            title.InactiveForegroundColor = gris;
            title.ButtonBackgroundColor = ardoise;
            title.ButtonForegroundColor = blanc;
            title.ButtonHoverBackgroundColor = arete;
            title.ButtonHoverForegroundColor = blanc;
            title.ButtonPressedBackgroundColor = bouton;
            title.ButtonPressedForegroundColor = blanc;
            title.ButtonInactiveBackgroundColor = ardoise;
            title.ButtonInactiveForegroundColor = gris;
            AppTrace.Step("ApplyDarkChrome fin");
        }

        /// <summary>
        /// Used by ConfigureTray to build the Open and Quit entries from a label and a method.
        /// </summary>
        private static MenuFlyoutItem CommandItem(string text, Action action)
        {
            var item = new MenuFlyoutItem { Text = text, Command = new RelayCommand(action) };
            item.Click += (_, _) => action();
            return item;
        }
    }
}
