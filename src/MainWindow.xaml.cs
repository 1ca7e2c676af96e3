/*
 * Runs the main window of a system-care desktop app. It switches pages by a string tag, persists
 * language and theme choices, and runs system actions and the self-update flow while mirroring
 * their progress in an activity monitor panel. Every visible string comes through T, which reads
 * the current language from _appPreferences, so ApplyLanguage rebuilds the localized action list
 * and metrics whenever that language changes. A run is bracketed by BeginActivity and then
 * CompleteActivity or FailActivity; in between, UpdateActivity and a one-second timer that tails a
 * log file write into the shared activity fields. The update path ends by starting a helper and
 * shutting the application down.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GardeLia.SystemCare.Models;
using GardeLia.SystemCare.Services;

namespace GardeLia.SystemCare;

public partial class MainWindow : Window
{
    private readonly AppPaths _paths = new();
    private readonly LocalizationService _text = new();
    private readonly AppPreferenceService _preferences;
    private readonly ThemedDialogService _dialogs = new();
    private readonly SystemSnapshotService _snapshotService = new();
    private readonly SystemActionService _actionsService;
    private readonly SystemCareUpdateService _updateService;
    private readonly HardwareInventoryService _hardwareService = new();
    /// <summary>
    /// Ticks on the UI thread once a second. BeginActivity starts it. It stops in CompleteActivity
    /// when the result was not Started, in FailActivity, and when a tailed log line reports
    /// completion.
    /// </summary>
    private readonly DispatcherTimer _activityTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// A rolling buffer of monitor output lines. AppendActivityLine caps it at 160 entries and
    /// rewrites OutputBox from it.
    /// </summary>
    private readonly List<string> _activityLines = [];
    /// <summary>
    /// Rebuilt by CreateActions on every ApplyLanguage, because titles, descriptions and the Area
    /// used for page filtering are all localized strings.
    /// </summary>
    private IReadOnlyList<ModuleAction> _actions = [];
    /// <summary>
    /// Cached result of the last hardware scan. LoadHardware reuses it unless a refresh forces a
    /// rescan.
    /// </summary>
    private IReadOnlyList<HardwareInfoSection> _hardwareSections = [];
    private HardwareInfoSection? _selectedHardwareSection;
    /// <summary>
    /// A placeholder only until the constructor loads the saved preferences.
    /// </summary>
    private AppPreferences _appPreferences = new(AppLanguage.En, AppTheme.Light);
    /// <summary>
    /// Holds the untranslated page tag, not the shown title, so the toggles can call ApplyPage
    /// again with it in either language.
    /// </summary>
    private string _currentPage = "Dashboard";
    private DateTime? _activityStartedAt;
    /// <summary>
    /// The log file the timer tails. It is null between runs and is cleared by BeginActivity, so a
    /// new run never reads the previous run's log.
    /// </summary>
    private string? _activeLogPath;
    /// <summary>
    /// Byte offset already consumed from _activeLogPath. TailActiveLog reads only past this point
    /// and advances it.
    /// </summary>
    private long _activeLogLength;
    /// <summary>
    /// True from BeginActivity until a run finishes. It stops ApplyLanguage from overwriting live
    /// output with idle texts, and it keeps the timer refreshing the last-update time.
    /// </summary>
    private bool _activityRunning;

    public MainWindow()
    {
        // Must run first, because every named control used below is created by it.
        InitializeComponent();
        // Both services need _paths, so they are built here rather than in field initializers, and
        // the saved language and theme replace the default before any text is produced.
        _preferences = new AppPreferenceService(_paths);
        _appPreferences = _preferences.Load();
        _actionsService = new SystemActionService(_paths, new ProcessRunner());
        _updateService = new SystemCareUpdateService(_paths);
        _paths.Ensure();
        _actions = CreateActions();
        MetricsList.ItemsSource = _snapshotService.GetMetrics(_text, _appPreferences.Language);
        // The handler is attached only once; later runs just start and stop the timer.
        _activityTimer.Tick += ActivityTimer_Tick;
        // Theme brushes are set before ApplyLanguage, which picks the theme toggle icon and
        // tooltip from the current theme. ApplyPage then sets _currentPage and the navigation
        // highlight.
        ApplyTheme();
        ApplyLanguage();
        ApplyPage("Dashboard");
    }

    /// <summary>
    /// Looks up a localization key in the current language. Changing _appPreferences.Language and
    /// then calling ApplyLanguage is what switches every text in the window.
    /// </summary>
    private string T(string key) => _text.Get(key, _appPreferences.Language);

    private void ToggleLanguage_Click(object sender, RoutedEventArgs e)
    {
        // The record copy flips only Language: En becomes Th, and any other value becomes En. The
        // copy is saved before the UI is redrawn.
        _appPreferences = _appPreferences with
        {
            Language = _appPreferences.Language == AppLanguage.En ? AppLanguage.Th : AppLanguage.En
        };
        _preferences.Save(_appPreferences);
        ApplyLanguage();
        // Runs again so the page title, and the action list filtered by that localized title, use
        // the new language.
        ApplyPage(_currentPage);
    }

    private void ToggleTheme_Click(object sender, RoutedEventArgs e)
    {
        _appPreferences = _appPreferences with
        {
            Theme = _appPreferences.Theme == AppTheme.Light ? AppTheme.Dark : AppTheme.Light
        };
        _preferences.Save(_appPreferences);
        // ApplyLanguage follows ApplyTheme because the theme toggle's icon and tooltip depend on
        // the theme just chosen.
        ApplyTheme();
        ApplyLanguage();
        ApplyPage(_currentPage);
    }

    private void ApplyLanguage()
    {
        DashboardNavButton.Content = T("nav.dashboard");
        HardwareNavButton.Content = T("nav.hardware");
        DriversNavButton.Content = T("nav.drivers");
        DriverVaultNavButton.Content = T("nav.driverVault");
        MaintenanceNavButton.Content = T("nav.maintenance");
        NetworkNavButton.Content = T("nav.network");
        SecurityNavButton.Content = T("nav.security");
        UpdatesNavButton.Content = T("nav.updates");
        LogsNavButton.Content = T("nav.logs");
        SettingsNavButton.Content = T("nav.settings");
        UpdateChannelLabel.Text = T("card.updateChannel");
        UpdateChannelValue.Text = T("card.appOnly");
        VersionText.Text = T("app.version");
        CheckUpdatesButton.Content = T("button.checkUpdates");
        LanguageToggleLabel.Text = T("toggle.language");
        LanguageToggleButton.ToolTip = T("toggle.languageTooltip");
        // The glyph shown depends on the current theme.
        ThemeToggleIcon.Text = _appPreferences.Theme == AppTheme.Light ? "\uE708" : "\uE706";
        ThemeToggleButton.ToolTip = _appPreferences.Theme == AppTheme.Light ? T("toggle.theme.darkTooltip") : T("toggle.theme.lightTooltip");
        CurrentReleaseLabel.Text = T("card.currentRelease");
        CurrentReleaseTitle.Text = T("card.currentTitle");
        CurrentReleaseDescription.Text = T("card.currentBody");
        WorkflowPostureLabel.Text = T("card.workflow");
        WorkflowPostureTitle.Text = T("card.workflowTitle");
        WorkflowPostureDescription.Text = T("card.workflowBody");
        HomeEyebrowText.Text = T("home.eyebrow");
        HomeHeroTitleText.Text = T("home.title");
        HomeHeroBodyText.Text = T("home.body");
        HomeReleaseLabel.Text = T("home.release");
        HomeReleaseValue.Text = T("card.currentTitle");
        HomeUpdateLabel.Text = T("home.update");
        HomeUpdateValue.Text = T("card.appOnly");
        HomeCheckUpdatesButton.Content = T("action.update.title");
        HomePrimaryToolsTitle.Text = T("home.primaryTools");
        HomeVaultToolsTitle.Text = T("nav.driverVault");
        HomeCareToolsTitle.Text = T("home.careTools");
        ActionWorkspaceTitle.Text = T("workspace.title");
        ActivityOutputTitle.Text = T("output.title");
        ProcessMonitorTitle.Text = T("monitor.title");
        // The idle texts are set only while no activity runs, so a language or theme toggle does
        // not hide a running action's or update's state and output.
        if (!_activityRunning)
        {
            TopStatusText.Text = T("status.ready");
            OutputSummaryText.Text = T("output.ready");
            ActivityHeadlineText.Text = T("monitor.none");
            ActivityStateText.Text = T("status.ready");
            OutputBox.Text = T("output.boxReady");
        }
        ProcessLabel.Text = T("monitor.process");
        DurationLabel.Text = T("monitor.duration");
        LastUpdateLabel.Text = T("monitor.lastUpdate");
        LogArtifactLabel.Text = T("monitor.log");
        OpenActiveLogButton.Content = T("button.open");
        OpenLogsButton.Content = T("button.openLogs");
        HardwareIntroTitle.Text = T("hardware.title");
        HardwareIntroText.Text = T("hardware.intro");
        CopyAllHardwareButton.Content = T("hardware.copyAll");
        RefreshHardwareButton.Content = T("hardware.refresh");
        HardwareSectionsTitle.Text = T("hardware.sections");
        CopySelectedHardwareButton.Content = T("hardware.copySelected");
        HardwareDetailsHint.Text = T("hardware.detailsHint");
        // Metrics are rebuilt with the new language for both the workspace list and the home list.
        MetricsList.ItemsSource = _snapshotService.GetMetrics(_text, _appPreferences.Language);
        HomeMetricsList.ItemsSource = _snapshotService.GetMetrics(_text, _appPreferences.Language);
        // The actions must be rebuilt before ApplyPage runs, since ApplyPage matches each action's
        // Area against the localized PageTitle. Both must be in the same language for any action
        // to show.
        _actions = CreateActions();
        ApplyDashboardTools();
        // On the hardware page, the cached sections are bound again and a section is reselected. A
        // scan happens only if none are cached.
        if (_currentPage == "Hardware")
        {
            LoadHardware();
        }
    }

    /// <summary>
    /// Replaces the application-wide brush resources by key with the colors of the chosen theme.
    /// The window background, panels and OutputBox are then assigned the new brushes directly
    /// through FindResource.
    /// </summary>
    private void ApplyTheme()
    {
        var isDark = _appPreferences.Theme == AppTheme.Dark;
        SetBrush("InkBrush", isDark ? Color.FromRgb(248, 250, 252) : Color.FromRgb(15, 23, 42));
        SetBrush("MutedBrush", isDark ? Color.FromRgb(174, 187, 205) : Color.FromRgb(71, 85, 105));
        SetBrush("LineBrush", isDark ? Color.FromRgb(51, 65, 85) : Color.FromRgb(206, 216, 226));
        SetBrush("SurfaceBrush", isDark ? Color.FromRgb(17, 24, 39) : Color.FromRgb(255, 255, 255));
        SetBrush("SoftBrush", isDark ? Color.FromRgb(11, 17, 32) : Color.FromRgb(245, 248, 251));
        SetBrush("TealBrush", isDark ? Color.FromRgb(45, 212, 191) : Color.FromRgb(15, 118, 110));
        SetBrush("BlueBrush", isDark ? Color.FromRgb(96, 165, 250) : Color.FromRgb(37, 99, 235));
        SetBrush("ControlHoverBrush", isDark ? Color.FromRgb(30, 41, 59) : Color.FromRgb(241, 245, 249));
        SetBrush("ControlPressedBrush", isDark ? Color.FromRgb(51, 65, 85) : Color.FromRgb(226, 232, 240));
        SetBrush("PrimaryHoverBrush", isDark ? Color.FromRgb(20, 184, 166) : Color.FromRgb(17, 94, 89));
        SetBrush("PrimaryPressedBrush", isDark ? Color.FromRgb(15, 118, 110) : Color.FromRgb(19, 78, 74));
        SetBrush("NavHoverBrush", isDark ? Color.FromRgb(30, 41, 59) : Color.FromRgb(38, 54, 75));
        SetBrush("NavPressedBrush", isDark ? Color.FromRgb(15, 23, 42) : Color.FromRgb(30, 41, 59));
        SetBrush("CardHoverBrush", isDark ? Color.FromRgb(24, 34, 50) : Color.FromRgb(248, 250, 252));
        Background = FindResource("SoftBrush") as Brush;
        MainPanel.Background = FindResource("SoftBrush") as Brush;
        TopPanel.Background = FindResource("SurfaceBrush") as Brush;
        // The sidebar gets its own brush rather than one of the shared resource keys.
        SidebarPanel.Background = new SolidColorBrush(isDark ? Color.FromRgb(5, 10, 22) : Color.FromRgb(23, 32, 51));
        OutputBox.Background = FindResource("SurfaceBrush") as Brush;
        OutputBox.Foreground = FindResource("InkBrush") as Brush;
    }

    private void SetBrush(string key, Color color)
    {
        // A new brush object replaces the resource entry instead of changing the existing brush.
        Application.Current.Resources[key] = new SolidColorBrush(color);
    }

    private void Navigate_Click(object sender, RoutedEventArgs e)
    {
        // Navigation buttons carry their page tag in Tag. Any other sender, or a non-string Tag,
        // is ignored.
        if (sender is Button { Tag: string page })
        {
            ApplyPage(page);
        }
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e)
    {
        // Switches to the Updates page first, so its panels are visible while the check runs. The
        // clicked button is disabled until the check ends.
        ApplyPage("Updates");
        await RunUpdateCheckAsync(sender as Button);
    }

    /// <summary>
    /// Finds the action by the button's Tag id and asks for confirmation with a preview, then runs
    /// it only if confirmed. An unknown id, a cancelled prompt, an invalid port or a declined
    /// confirmation each return without running anything.
    /// </summary>
    private async void ActionPreview_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string id })
        {
            return;
        }

        var action = _actions.FirstOrDefault(item => item.Id == id);
        if (action is null)
        {
            return;
        }

        // Stays null for every action except rdp-port.
        int? rdpPort = null;
        if (action.Id == "rdp-port")
        {
            // The prompt is prefilled with 1010. A null input means the user cancelled.
            var input = _dialogs.Prompt(
                this,
                T("preview.rdp.title"),
                T("preview.rdp.prompt"),
                "1010",
                T("button.continue"),
                T("button.cancel"));
            if (input is null)
            {
                return;
            }

            // Only whole numbers from 1 to 65535 pass. For example, "3390" is accepted, while
            // "70000" or "abc" shows a warning containing the typed text and stops.
            if (!int.TryParse(input, out var typedPort) || typedPort is < 1 or > 65535)
            {
                _dialogs.Notice(this, T("preview.rdp.title"), T("preview.rdp.invalid"), input, DialogTone.Warning);
                return;
            }

            rdpPort = typedPort;
        }

        // The admin flag picks the wording key and is passed to the dialog as well. The detail
        // text comes from BuildPreview, including the chosen port.
        var accepted = _dialogs.Confirm(
            this,
            action.Title,
            action.RequiresAdmin ? T("preview.review.admin") : T("preview.review.user"),
            BuildPreview(action, rdpPort),
            action.RequiresAdmin,
            T("button.continue"),
            T("button.cancel"));

        if (!accepted)
        {
            return;
        }

        // The button is passed so RunActionAsync can disable it during the run.
        await RunActionAsync(action.Id, sender as Button, rdpPort);
    }

    /// <summary>
    /// Shows one page by its tag. An unknown tag is shown as the title itself, with the default
    /// subtitle. The hardware page hides the action workspace panel entirely, and the dashboard
    /// hides only the action workspace.
    /// </summary>
    private void ApplyPage(string page)
    {
        _currentPage = page;
        PageTitle.Text = page switch
        {
            "Dashboard" => T("nav.dashboard"),
            "Hardware" => T("nav.hardware"),
            "Drivers" => T("nav.drivers"),
            "DriverVault" => T("nav.driverVault"),
            "Maintenance" => T("nav.maintenance"),
            "Network" => T("nav.network"),
            "Security" => T("nav.securityFull"),
            "Updates" => T("nav.updates"),
            "Logs" => T("nav.logs"),
            "Settings" => T("nav.settings"),
            _ => page
        };
        PageSubtitle.Text = page switch
        {
            "Dashboard" => T("page.dashboard.subtitle"),
            "Hardware" => T("page.hardware.subtitle"),
            "Drivers" => T("page.drivers.subtitle"),
            "DriverVault" => T("page.driverVault.subtitle"),
            "Maintenance" => T("page.maintenance.subtitle"),
            "Network" => T("page.network.subtitle"),
            "Security" => T("page.security.subtitle"),
            "Updates" => T("page.updates.subtitle"),
            "Logs" => T("page.logs.subtitle"),
            "Settings" => T("page.settings.subtitle"),
            _ => T("page.default.subtitle")
        };
        HardwarePanel.Visibility = page == "Hardware" ? Visibility.Visible : Visibility.Collapsed;
        DashboardPanel.Visibility = page == "Dashboard" ? Visibility.Visible : Visibility.Collapsed;
        WorkspacePanel.Visibility = page == "Hardware" ? Visibility.Collapsed : Visibility.Visible;
        ActionWorkspacePanel.Visibility = page == "Dashboard" ? Visibility.Collapsed : Visibility.Visible;
        if (page == "Hardware")
        {
            // The scan runs only when the hardware page is shown, and is skipped if sections are
            // already cached.
            LoadHardware();
        }
        ApplyDashboardTools();
        // The dashboard shows the first six actions in CreateActions order, hardware-report
        // through wifi-status. Other pages show actions whose Area equals the localized title just
        // set. For example, Security shows anti-restart and rdp-port, because both use the
        // nav.securityFull text that this title uses. The filter must therefore run after
        // PageTitle.Text is assigned.
        ActionsList.ItemsSource = page == "Dashboard"
            ? _actions.Take(6)
            : _actions.Where(action => action.Area == PageTitle.Text).ToArray();
        HighlightNavigation(page);
    }

    /// <summary>
    /// Walks the whole visual tree on every call and recolors each Button whose Tag is one of these
    /// page names, wherever it sits. The two colors are fixed and do not follow the theme.
    /// </summary>
    private void HighlightNavigation(string page)
    {
        var pages = new HashSet<string> { "Dashboard", "Hardware", "Drivers", "DriverVault", "Maintenance", "Network", "Security", "Updates", "Logs", "Settings" };
        var active = new SolidColorBrush(Color.FromRgb(15, 118, 110));
        var inactive = new SolidColorBrush(Color.FromRgb(32, 43, 59));
        foreach (var button in FindVisualChildren<Button>(this).Where(button => button.Tag is string tag && pages.Contains(tag)))
        {
            button.Background = (string)button.Tag == page ? active : inactive;
        }
    }

    private void RefreshHardware_Click(object sender, RoutedEventArgs e)
    {
        // force skips the cache and rescans the hardware.
        LoadHardware(force: true);
    }

    private void HardwareSelection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selection changes that leave no section selected, for example when the list is
        // cleared.
        if (HardwareSectionsList.SelectedItem is HardwareInfoSection section)
        {
            ShowHardwareSection(section);
        }
    }

    private void CopySelectedHardware_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to the list's selection when no section has been shown yet. Nothing is copied
        // if there is still none.
        _selectedHardwareSection ??= HardwareSectionsList.SelectedItem as HardwareInfoSection;
        if (_selectedHardwareSection is null)
        {
            return;
        }

        Clipboard.SetText(_selectedHardwareSection.CopyText);
        TopStatusText.Text = T("hardware.copied");
        HardwareUpdatedText.Text = $"{T("hardware.copied")} {DateTime.Now:HH:mm:ss}";
    }

    private void CopyAllHardware_Click(object sender, RoutedEventArgs e)
    {
        // An empty cache triggers a load, so the first copy can scan.
        if (_hardwareSections.Count == 0)
        {
            LoadHardware();
        }

        // Sections are separated by one blank line. If every section's text is blank, the
        // clipboard is left unchanged.
        var text = string.Join(Environment.NewLine + Environment.NewLine, _hardwareSections.Select(section => section.CopyText));
        if (!string.IsNullOrWhiteSpace(text))
        {
            Clipboard.SetText(text);
            TopStatusText.Text = T("hardware.allCopied");
            HardwareUpdatedText.Text = $"{T("hardware.allCopied")} {DateTime.Now:HH:mm:ss}";
        }
    }

    /// <summary>
    /// Without force and with a cache, the cached list is bound again. The current selection is
    /// shown, or the first item is selected, which raises HardwareSelection_Changed to show it.
    /// Otherwise a new scan replaces the cache.
    /// </summary>
    private void LoadHardware(bool force = false)
    {
        if (!force && _hardwareSections.Count > 0)
        {
            HardwareSectionsList.ItemsSource = _hardwareSections;
            if (HardwareSectionsList.SelectedItem is HardwareInfoSection cachedSelection)
            {
                ShowHardwareSection(cachedSelection);
            }
            else if (_hardwareSections.Count > 0)
            {
                HardwareSectionsList.SelectedIndex = 0;
            }
            return;
        }

        TopStatusText.Text = T("hardware.scanning");
        // The localized copy hint is passed into the scan, so section texts carry the language
        // active at scan time.
        _hardwareSections = _hardwareService.GetSections(T("hardware.copyHint"));
        HardwareSectionsList.ItemsSource = _hardwareSections;
        // Index -1 clears the selection when the scan returned nothing.
        HardwareSectionsList.SelectedIndex = _hardwareSections.Count > 0 ? 0 : -1;
        if (_hardwareSections.Count > 0)
        {
            // The details pane is filled directly from the first new section.
            ShowHardwareSection(_hardwareSections[0]);
        }
        HardwareUpdatedText.Text = $"{T("hardware.updated")} {DateTime.Now:yyyy-MM-dd HH:mm:ss}";
        TopStatusText.Text = T("status.ready");
    }

    /// <summary>
    /// Remembers the section for CopySelectedHardware_Click. It also moves the caret and scroll
    /// position to the start, so a long text does not open scrolled to where the previous one was.
    /// </summary>
    private void ShowHardwareSection(HardwareInfoSection section)
    {
        _selectedHardwareSection = section;
        HardwareDetailsTitle.Text = section.Title;
        HardwareDetailsSummary.Text = section.Summary;
        HardwareDetailsBox.Text = section.CopyText;
        HardwareDetailsBox.CaretIndex = 0;
        HardwareDetailsBox.ScrollToHome();
    }

    /// <summary>
    /// A lazy depth-first walk: each child is yielded before its own descendants, and recursion
    /// goes one level per call.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var index = 0; index < count; index++)
        {
            var child = VisualTreeHelper.GetChild(parent, index);
            if (child is T typed)
            {
                yield return typed;
            }

            foreach (var nested in FindVisualChildren<T>(child))
            {
                yield return nested;
            }
        }
    }

    /// <summary>
    /// Runs one system action and feeds its progress into the activity monitor. The update-check id
    /// is redirected to the update flow. The button is disabled and relabeled during the run, and
    /// the finally block always restores its content and enables it, on failure too.
    /// </summary>
    private async Task RunActionAsync(string id, Button? button, int? rdpPort = null)
    {
        if (id == "update-check")
        {
            await RunUpdateCheckAsync(button);
            return;
        }

        var previousContent = button?.Content;
        if (button is not null)
        {
            button.IsEnabled = false;
            button.Content = T("status.running");
        }

        var action = _actions.FirstOrDefault(item => item.Id == id);
        // An id with no matching action uses the id itself as the headline.
        BeginActivity(action?.Title ?? id, T("activity.prepare"));
        try
        {
            // Progress created here posts its callbacks back to the UI thread, so UpdateActivity
            // can touch the controls directly.
            var progress = new Progress<RunActivityUpdate>(UpdateActivity);
            var result = await _actionsService.RunAsync(id, rdpPort, progress);
            OutputSummaryText.Text = result.Message;
            OutputBox.Text = result.Detail;
            // Three outcomes: failure shows failed; success with Started set shows started,
            // meaning something launched and keeps running; any other success shows complete. The
            // dialog tone below follows the same split.
            TopStatusText.Text = result.Success ? result.Started ? T("status.started") : T("status.complete") : T("status.failed");
            CompleteActivity(result);
            _dialogs.Notice(
                this,
                result.Title,
                result.Message,
                result.Detail,
                result.Success ? result.Started ? DialogTone.Info : DialogTone.Success : DialogTone.Danger);
        }
        catch (Exception exception)
        {
            // Exceptions from the service show the full exception text in OutputBox, while the
            // dialog gets only the message.
            OutputSummaryText.Text = T("activity.failed");
            OutputBox.Text = exception.ToString();
            TopStatusText.Text = T("status.failed");
            FailActivity(T("activity.failed"), exception.Message);
            _dialogs.Notice(this, T("activity.failedTitle"), T("activity.failedBody"), exception.Message, DialogTone.Danger);
        }
        finally
        {
            if (button is not null)
            {
                button.Content = previousContent;
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Checks for an update. If one exists and the user accepts, it downloads the portable build
    /// with progress, starts an apply helper, and shuts the application down. If nothing newer
    /// exists or the user declines, the app stays as it is. Errors are reported through the monitor
    /// and a dialog, and the button is restored in finally.
    /// </summary>
    private async Task RunUpdateCheckAsync(Button? button)
    {
        var previousContent = button?.Content;
        if (button is not null)
        {
            button.IsEnabled = false;
            button.Content = T("status.checking");
        }

        BeginActivity(T("activity.updateTitle"), T("activity.updateMessage"));
        // This replaces the message BeginActivity just wrote into OutputBox, listing the sources
        // the check uses.
        OutputBox.Text = "Primary: https://updates.example/update/manifest.json\r\nFallback: https://updates.example/updates/system-care.json";

        try
        {
            var checkResult = await _updateService.CheckAsync();
            // Covers both "nothing newer" and "no manifest". When a manifest came back without an
            // update, it is shown formatted; otherwise only the message is shown.
            if (!checkResult.IsAvailable || checkResult.Manifest is null)
            {
                TopStatusText.Text = T("status.current");
                OutputSummaryText.Text = checkResult.Message;
                OutputBox.Text = checkResult.Manifest is null
                    ? checkResult.Message
                    : FormatManifest(checkResult.Manifest);
                // The fourth argument is Started; Success keeps its default of true, so the activity
                // panel reads as complete at 100, as the success dialog does.
                CompleteActivity(new SystemActionResult(T("activity.updateTitle"), checkResult.Message, OutputBox.Text, false));
                _dialogs.Notice(this, T("update.title"), checkResult.Message, OutputBox.Text, DialogTone.Success);
                return;
            }

            var manifest = checkResult.Manifest;
            TopStatusText.Text = T("status.available");
            OutputSummaryText.Text = checkResult.Message;
            OutputBox.Text = FormatManifest(manifest);

            // The body template takes the new version and the current version, and the confirm
            // text takes the release notes.
            var download = _dialogs.Confirm(
                this,
                T("update.availableTitle"),
                string.Format(T("update.availableBody"), manifest.Version, _updateService.CurrentVersion),
                string.Format(T("update.availableConfirm"), manifest.Notes),
                false,
                T("button.continue"),
                T("button.cancel"));
            if (!download)
            {
                // Declining returns with no download. The activity panel keeps its starting state,
                // since neither CompleteActivity nor FailActivity runs here.
                TopStatusText.Text = T("status.ready");
                return;
            }

            // Each download message containing "Verifying", in any case, switches the top status
            // to verifying; all other messages read as downloading. The same text is also pushed
            // into the activity monitor with "HTTP/SHA-256" as the third argument.
            var progress = new Progress<string>(text =>
            {
                TopStatusText.Text = text.Contains("Verifying", StringComparison.OrdinalIgnoreCase) ? T("status.verifying") : T("status.downloading");
                OutputSummaryText.Text = text;
                UpdateActivity(new RunActivityUpdate(TopStatusText.Text, text, "HTTP/SHA-256"));
            });
            var portablePath = await _updateService.DownloadPortableAsync(manifest, progress);
            TopStatusText.Text = T("status.ready");
            OutputSummaryText.Text = string.Format(T("update.readySummary"), manifest.Version);
            OutputBox.Text = FormatManifest(manifest) + "\r\n\r\nDownloaded file:\r\n" + portablePath;
            // The downloaded file becomes the active log path, so the monitor shows it and the
            // Open button is enabled.
            UpdateActivity(new RunActivityUpdate(T("status.ready"), string.Format(T("update.readySummary"), manifest.Version), LogPath: portablePath));
            _dialogs.Notice(this, T("update.readyTitle"), string.Format(T("update.readyBody"), manifest.Version), T("update.readyDetail"), DialogTone.Success);

            // The helper's log path is tailed next. The application then shuts down, so the helper
            // continues on its own.
            var logPath = _updateService.StartApplyHelper(portablePath);
            OutputBox.Text += "\r\n\r\nUpdater helper log:\r\n" + logPath;
            UpdateActivity(new RunActivityUpdate(T("status.applying"), T("update.applyStarted"), "powershell.exe", LogPath: logPath));
            Application.Current.Shutdown();
        }
        catch (UpdateException exception)
        {
            TopStatusText.Text = T("status.failed");
            // The code prefix gives the summary a stable error identifier whatever the language.
            OutputSummaryText.Text = exception.Code + ": update check failed. The current app was left untouched.";
            OutputBox.Text = exception.ToUserText() + "\r\n\r\nTechnical detail:\r\n" + exception;
            FailActivity(exception.Code, exception.Message);
            _dialogs.Notice(this, T("update.errorTitle"), T("update.errorBody"), exception.ToUserText(), DialogTone.Danger);
        }
        catch (Exception exception)
        {
            TopStatusText.Text = T("status.failed");
            OutputSummaryText.Text = T("update.unexpected");
            OutputBox.Text = "UPD-UNEXPECTED: " + exception.Message + "\r\n\r\nTechnical detail:\r\n" + exception;
            FailActivity("UPD-UNEXPECTED", exception.Message);
            _dialogs.Notice(this, T("update.errorTitle"), T("update.errorBody"), T("update.unexpectedDetail"), DialogTone.Danger);
        }
        finally
        {
            if (button is not null)
            {
                button.Content = previousContent;
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Resets all activity state for a new run. The log path and offset are cleared, the line
    /// buffer is emptied, and the progress bar becomes indeterminate. The starting message is the
    /// first output line, and the timer starts last.
    /// </summary>
    private void BeginActivity(string title, string message)
    {
        _activityStartedAt = DateTime.Now;
        _activeLogPath = null;
        _activeLogLength = 0;
        _activityRunning = true;
        _activityLines.Clear();
        ActivityHeadlineText.Text = title;
        ActivityStateText.Text = T("status.starting");
        ActivityProcessText.Text = "-";
        ActivityDurationText.Text = "00:00";
        ActivityLastUpdateText.Text = DateTime.Now.ToString("HH:mm:ss");
        ActivityLogPathText.Text = "-";
        ActivityProgress.IsIndeterminate = true;
        ActivityProgress.Value = 0;
        OpenActiveLogButton.IsEnabled = false;
        TopStatusText.Text = T("status.working");
        OutputSummaryText.Text = message;
        SetActivityOutput($"[{DateTime.Now:HH:mm:ss}] {message}");
        _activityTimer.Start();
    }

    /// <summary>
    /// Applies one progress report. The process field changes only when a name or a PID is present:
    /// with a null name and PID 42 it reads "process (PID 42)", with a name alone it shows the
    /// name, and with neither it keeps its earlier value.
    /// </summary>
    private void UpdateActivity(RunActivityUpdate update)
    {
        ActivityStateText.Text = update.State;
        ActivityHeadlineText.Text = update.Message;
        ActivityLastUpdateText.Text = DateTime.Now.ToString("HH:mm:ss");
        TopStatusText.Text = update.State;
        OutputSummaryText.Text = update.Message;
        if (!string.IsNullOrWhiteSpace(update.ProcessName) || update.ProcessId.HasValue)
        {
            ActivityProcessText.Text = update.ProcessId.HasValue
                ? $"{update.ProcessName ?? "process"} (PID {update.ProcessId})"
                : update.ProcessName ?? "-";
        }
        // A new log path resets the tail offset to the file's current length, so only lines
        // written after this point are shown.
        if (!string.IsNullOrWhiteSpace(update.LogPath))
        {
            SetActiveLogPath(update.LogPath);
        }
        // Prefers the explicit output line and falls back to the message.
        var outputLine = update.OutputLine ?? update.Message;
        AppendActivityLine($"[{DateTime.Now:HH:mm:ss}] {outputLine}");
    }

    /// <summary>
    /// Closes a run from its result. When the result is Started, the bar stays indeterminate, the
    /// state reads monitoring, _activityRunning stays true and the timer keeps tailing the log. In
    /// every other case the bar settles at 100 on success or 0 on failure, and the timer stops.
    /// </summary>
    private void CompleteActivity(SystemActionResult result)
    {
        if (!string.IsNullOrWhiteSpace(result.ProcessName) || result.ProcessId.HasValue)
        {
            ActivityProcessText.Text = result.ProcessId.HasValue
                ? $"{result.ProcessName ?? "process"} (PID {result.ProcessId})"
                : result.ProcessName ?? "-";
        }
        if (!string.IsNullOrWhiteSpace(result.LogPath))
        {
            SetActiveLogPath(result.LogPath);
        }
        ActivityStateText.Text = result.Success ? result.Started ? T("status.monitoring") : T("status.complete") : T("status.failed");
        ActivityHeadlineText.Text = result.Message;
        ActivityLastUpdateText.Text = DateTime.Now.ToString("HH:mm:ss");
        ActivityProgress.IsIndeterminate = result.Started;
        ActivityProgress.Value = result.Success ? 100 : 0;
        _activityRunning = result.Started;
        AppendActivityLine($"[{DateTime.Now:HH:mm:ss}] {result.Message}");
        if (!result.Started)
        {
            _activityTimer.Stop();
        }
    }

    /// <summary>
    /// Ends a run as failed, with the code and message as the headline and a FAILED line in the
    /// output. The timer stops, so any log tail stops as well.
    /// </summary>
    private void FailActivity(string code, string message)
    {
        ActivityStateText.Text = T("status.failed");
        ActivityHeadlineText.Text = code + ": " + message;
        ActivityLastUpdateText.Text = DateTime.Now.ToString("HH:mm:ss");
        ActivityProgress.IsIndeterminate = false;
        ActivityProgress.Value = 0;
        _activityRunning = false;
        _activityTimer.Stop();
        AppendActivityLine($"[{DateTime.Now:HH:mm:ss}] FAILED: {code} - {message}");
    }

    /// <summary>
    /// Updates the elapsed time as mm:ss under an hour (75 seconds shows "01:15") and as hh:mm:ss
    /// from an hour on. It also tails the active log if the file exists, and refreshes the
    /// last-update time while a run is active.
    /// </summary>
    private void ActivityTimer_Tick(object? sender, EventArgs e)
    {
        if (_activityStartedAt is not null)
        {
            var span = DateTime.Now - _activityStartedAt.Value;
            ActivityDurationText.Text = span.TotalHours >= 1 ? span.ToString(@"hh\:mm\:ss") : span.ToString(@"mm\:ss");
        }

        if (!string.IsNullOrWhiteSpace(_activeLogPath) && File.Exists(_activeLogPath))
        {
            TailActiveLog();
        }

        if (_activityRunning)
        {
            ActivityLastUpdateText.Text = DateTime.Now.ToString("HH:mm:ss");
        }
    }

    /// <summary>
    /// Reads only the bytes added to the active log since the last offset. The file is opened with
    /// ReadWrite sharing, so the process writing it can keep it open. Any exception is swallowed,
    /// so a file that cannot be read on one tick is simply tried again on the next.
    /// </summary>
    private void TailActiveLog()
    {
        try
        {
            var info = new FileInfo(_activeLogPath!);
            // A file that has not grown, or has shrunk below the offset, is skipped.
            if (info.Length <= _activeLogLength)
            {
                return;
            }

            using var stream = new FileStream(_activeLogPath!, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            stream.Seek(_activeLogLength, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            var text = reader.ReadToEnd();
            // The offset moves to where the read ended, so bytes written after FileInfo was taken
            // are not read twice.
            _activeLogLength = stream.Position;
            // Only the last 12 non-empty lines of each new chunk reach the monitor. A line
            // containing " complete" marks the run finished and stops the timer.
            foreach (var line in text.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).TakeLast(12))
            {
                AppendActivityLine(line);
                if (line.Contains(" complete", StringComparison.OrdinalIgnoreCase))
                {
                    ActivityStateText.Text = T("status.complete");
                    ActivityHeadlineText.Text = T("activity.helperComplete");
                    ActivityProgress.IsIndeterminate = false;
                    ActivityProgress.Value = 100;
                    _activityRunning = false;
                    _activityTimer.Stop();
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records a log to tail. The offset starts at the file's current length, or at 0 if the file
    /// does not exist yet, so earlier content is never shown.
    /// </summary>
    private void SetActiveLogPath(string path)
    {
        _activeLogPath = path;
        _activeLogLength = File.Exists(path) ? new FileInfo(path).Length : 0;
        ActivityLogPathText.Text = path;
        OpenActiveLogButton.IsEnabled = true;
    }

    private void AppendActivityLine(string line)
    {
        // Blank lines are dropped and never count toward the cap.
        if (string.IsNullOrWhiteSpace(line))
        {
            return;
        }

        _activityLines.Add(line);
        // Keeps the newest 160 lines. For example, at 161 entries one line is removed from the
        // front, and at 170 ten are removed.
        if (_activityLines.Count > 160)
        {
            _activityLines.RemoveRange(0, _activityLines.Count - 160);
        }
        SetActivityOutput(string.Join(Environment.NewLine, _activityLines));
    }

    /// <summary>
    /// Fills the three home tool groups. Their members are fixed by id, unlike the page lists,
    /// which are chosen by Area.
    /// </summary>
    private void ApplyDashboardTools()
    {
        HomePrimaryToolsList.ItemsSource = ActionsById("hardware-report", "install-drivers", "driver-vault-backup", "driver-vault-restore");
        HomeVaultToolsList.ItemsSource = ActionsById("open-driver-vault", "update-check");
        HomeCareToolsList.ItemsSource = ActionsById("wifi-status", "wifi-recovery", "anti-restart", "daily-maintenance");
    }

    private ModuleAction[] ActionsById(params string[] ids)
    {
        // Keeps the order of the ids given. Ids with no matching action yield null and are dropped
        // by OfType.
        return ids.Select(id => _actions.FirstOrDefault(action => action.Id == id))
            .OfType<ModuleAction>()
            .ToArray();
    }

    private void SetActivityOutput(string text)
    {
        OutputBox.Text = text;
        // Moving the caret to the end and scrolling there keeps the newest output in view.
        OutputBox.CaretIndex = OutputBox.Text.Length;
        OutputBox.ScrollToEnd();
    }

    private void OpenActiveLog_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing until some run has set a log path.
        if (string.IsNullOrWhiteSpace(_activeLogPath))
        {
            return;
        }

        try
        {
            new ProcessRunner().OpenPath(_activeLogPath);
        }
        catch (Exception exception)
        {
            _dialogs.Notice(this, T("activity.openLogTitle"), T("activity.openLogBody"), exception.Message, DialogTone.Warning);
        }
    }

    /// <summary>
    /// Builds the readable manifest block used in OutputBox and the notices. The size uses N0
    /// grouping under the current culture, so 1048576 becomes "1,048,576" in an English culture.
    /// </summary>
    private string FormatManifest(DesktopUpdateManifest manifest)
    {
        return $"{T("manifest.source")}: {manifest.SourceUrl}\n{T("manifest.version")}: {manifest.Version}\n{T("manifest.fileVersion")}: {manifest.FileVersion}\n{T("manifest.channel")}: {manifest.Channel}\n{T("manifest.publisher")}: {manifest.Publisher}\n{T("manifest.signature")}: {manifest.Signature}\n{T("manifest.minimumWindows")}: {manifest.MinimumWindows}\n{T("manifest.releaseDate")}: {manifest.ReleaseDate}\n\n{T("manifest.portable")}:\n{manifest.PortableDownloadUrl}\nSHA-256: {manifest.PortableSha256}\n{T("manifest.size")}: {manifest.PortableSizeBytes:N0} bytes\n\n{T("manifest.notes")}:\n{manifest.Notes}";
    }

    /// <summary>
    /// Builds the confirmation text: a privilege line, then a detail chosen by action id, then a
    /// closing prompt. Ids without a custom entry fall back to the action's description. For
    /// rdp-port, the port chosen in the prompt is formatted into the template.
    /// </summary>
    private string BuildPreview(ModuleAction action, int? rdpPort)
    {
        var privilege = action.RequiresAdmin ? T("preview.admin.yes") : T("preview.admin.no");
        var detail = action.Id switch
        {
            "wifi-recovery" => T("preview.wifi"),
            "daily-maintenance" => T("preview.daily"),
            "anti-restart" => T("preview.antiRestart"),
            "rdp-port" => string.Format(T("preview.rdp"), rdpPort),
            "install-drivers" => T("preview.installDrivers"),
            "driver-vault-backup" => string.Format(T("preview.driverVaultBackup"), _paths.DriverBackupsDir),
            "driver-vault-restore" => T("preview.driverVaultRestore"),
            "open-driver-vault" => string.Format(T("preview.driverVaultOpen"), _paths.DriverBackupsDir),
            _ => action.Description
        };

        return $"{privilege}\r\n\r\n{detail}\r\n\r\n{T("preview.continue")}";
    }

    /// <summary>
    /// Builds the full action catalog in the current language. Each Area is the localized
    /// navigation title that ApplyPage compares with PageTitle. The list order decides which six
    /// actions the dashboard shows. The fifth argument is the admin flag that ActionPreview_Click
    /// uses for the wording and the dialog.
    /// </summary>
    private IReadOnlyList<ModuleAction> CreateActions()
    {
        var ready = T("status.ready");
        var run = T("button.run");
        var drivers = T("nav.drivers");
        var vault = T("nav.driverVault");
        var network = T("nav.network");
        var maintenance = T("nav.maintenance");
        var security = T("nav.securityFull");
        var updates = T("nav.updates");
        var logs = T("nav.logs");
        var settings = T("nav.settings");

        return
        [
            new ModuleAction("hardware-report", T("action.hardware.title"), T("action.hardware.desc"), drivers, false, ready, run),
            new ModuleAction("install-drivers", T("action.install.title"), T("action.install.desc"), drivers, true, ready, run),
            new ModuleAction("driver-vault-backup", T("action.driverVaultBackup.title"), T("action.driverVaultBackup.desc"), vault, true, ready, run),
            new ModuleAction("driver-vault-restore", T("action.driverVaultRestore.title"), T("action.driverVaultRestore.desc"), vault, true, ready, run),
            new ModuleAction("open-driver-vault", T("action.driverVaultOpen.title"), T("action.driverVaultOpen.desc"), vault, false, ready, run),
            new ModuleAction("wifi-status", T("action.wifiStatus.title"), T("action.wifiStatus.desc"), network, false, ready, run),
            new ModuleAction("wifi-recovery", T("action.wifiRecovery.title"), T("action.wifiRecovery.desc"), network, true, ready, run),
            new ModuleAction("daily-maintenance", T("action.daily.title"), T("action.daily.desc"), maintenance, true, ready, run),
            new ModuleAction("anti-restart", T("action.antiRestart.title"), T("action.antiRestart.desc"), security, true, ready, run),
            new ModuleAction("rdp-port", T("action.rdp.title"), T("action.rdp.desc"), security, true, ready, run),
            new ModuleAction("folder-preview", T("action.folder.title"), T("action.folder.desc"), maintenance, false, ready, run),
            new ModuleAction("update-check", T("action.update.title"), T("action.update.desc"), updates, false, ready, run),
            new ModuleAction("open-logs", T("action.logs.title"), T("action.logs.desc"), logs, false, ready, run),
            new ModuleAction("settings", T("action.settings.title"), T("action.settings.desc"), settings, false, ready, run)
        ];
    }
}
