/*
 * Runs a two-panel window: a setup panel where the user types a Box domain, and a browser panel
 * that shows that Box in an embedded WebView2. On load, a remembered origin from OriginStore goes
 * straight to the browser. With no saved origin, or one that no longer parses, the setup panel is
 * shown instead. Connecting parses the typed text into a BoxEndpoint, has BoxVerifier check its
 * health endpoint, then saves the origin and navigates. The endpoint field is the shared state the
 * navigation handlers check to keep the view on that one origin and hand other addresses to the
 * system browser, and the WebView2 core is created lazily, once, before the first navigation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using FenmeTor.Windows.Models;
using FenmeTor.Windows.Services;

namespace FenmeTor.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Installer page for the WebView2 runtime, offered when the runtime cannot be started.
    /// </summary>
    private const string WebViewRuntimeUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

    private readonly OriginStore originStore = new();
    private readonly BoxVerifier verifier = new();
    /// <summary>
    /// Cancelled when the window closes, so an in-flight verification is told to stop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// The origin the browser panel is locked to. It is null during setup and after the Box is
    /// forgotten, and it is set only after verification passes or a saved origin parses.
    /// </summary>
    private BoxEndpoint? endpoint;
    /// <summary>
    /// Set once EnsureWebViewAsync has created the core and attached its handlers. It prevents a
    /// second initialization and gates the navigation-button and data-clearing paths.
    /// </summary>
    private bool webViewReady;

    public MainWindow()
    {
        InitializeComponent();
        WireActions();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void WireActions()
    {
        // The hint shows only while the field is truly empty, so typing just spaces still hides
        // it.
        DomainField.TextChanged += (_, _) =>
            PlaceholderText.Visibility = string.IsNullOrEmpty(DomainField.Text) ? Visibility.Visible : Visibility.Collapsed;

        DomainField.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Enter)
            {
                return;
            }

            // Marks Enter as handled so the text box does not process it further; the connect task
            // is discarded because the handler cannot await it.
            args.Handled = true;
            _ = ConnectAsync();
        };

        ConnectButton.Click += (_, _) => _ = ConnectAsync();
        // These handlers check CanGoBack and CanGoForward themselves, in addition to
        // UpdateNavigationButtons disabling the buttons.
        BackButton.Click += (_, _) => { if (WebView.CanGoBack) WebView.GoBack(); };
        ForwardButton.Click += (_, _) => { if (WebView.CanGoForward) WebView.GoForward(); };
        HomeButton.Click += (_, _) =>
        {
            // Home does nothing until an endpoint exists.
            if (endpoint is not null)
            {
                WebView.CoreWebView2.Navigate(endpoint.Root.AbsoluteUri);
            }
        };
        ReloadButton.Click += (_, _) => WebView.Reload();
        MoreButton.Click += ShowMoreMenu;
    }

    /// <summary>
    /// A stored origin is only re-parsed, not re-verified over the network. If it no longer parses,
    /// it is erased and placed back in the field for editing.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs eventArgs)
    {
        var savedOrigin = originStore.Load();
        if (string.IsNullOrWhiteSpace(savedOrigin))
        {
            ShowSetup();
            return;
        }

        try
        {
            endpoint = BoxEndpoint.Parse(savedOrigin);
            await ShowBrowserAsync(endpoint);
        }
        catch (EndpointException)
        {
            originStore.Clear();
            ShowSetup(savedOrigin);
        }
    }

    /// <summary>
    /// Validation has two stages: local parsing, whose error selects a specific message through
    /// MessageFor, then the network check. For example, box.example/admin fails parsing with
    /// PathNotAllowed before any request is sent. The endpoint and the saved origin change only
    /// after verification succeeds, so a failed attempt leaves the previous state as it was.
    /// Cancellation is swallowed only when the window is closing.
    /// </summary>
    private async Task ConnectAsync()
    {
        HideError();

        BoxEndpoint candidate;
        try
        {
            candidate = BoxEndpoint.Parse(DomainField.Text);
        }
        catch (EndpointException exception)
        {
            ShowError(MessageFor(exception.Error));
            return;
        }

        // Disables the field and the button while verifying, so a second Enter or click cannot
        // start a parallel attempt; the finally block re-enables them whatever the outcome.
        SetConnecting(true);
        try
        {
            await verifier.VerifyAsync(candidate, lifetime.Token);
            endpoint = candidate;
            originStore.Save(candidate.Origin);
            await ShowBrowserAsync(candidate);
        }
        catch (VerificationException exception)
        {
            // NotABox means a server answered but not as a Box. Network failures get the generic
            // message about domain, certificate and network.
            ShowError(exception.Failure == VerificationFailure.NotABox
                ? "По этому адресу не найдена совместимая установка FenmeTor."
                : "Не удалось безопасно подключиться. Проверьте домен, HTTPS-сертификат и сеть.");
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
        {
        }
        finally
        {
            SetConnecting(false);
        }
    }

    private async Task ShowBrowserAsync(BoxEndpoint selectedEndpoint)
    {
        // When the runtime is missing, EnsureWebViewAsync has already switched back to setup, so
        // the panels are left as they are.
        if (!await EnsureWebViewAsync())
        {
            return;
        }

        SetupPanel.Visibility = Visibility.Collapsed;
        BrowserPanel.Visibility = Visibility.Visible;
        OriginLabel.Text = selectedEndpoint.DisplayHost;
        // Always opens the origin root, never a previously visited page.
        WebView.CoreWebView2.Navigate(selectedEndpoint.Root.AbsoluteUri);
        UpdateNavigationButtons();
    }

    private async Task<bool> EnsureWebViewAsync()
    {
        if (webViewReady)
        {
            return true;
        }

        try
        {
            // A dedicated user-data folder under LocalAppData, next to settings.json, keeps this
            // app's cookies and storage apart from other WebView2 hosts.
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenmeTor", "WebView2");
            var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await WebView.EnsureCoreWebView2Async(environment);

            var settings = WebView.CoreWebView2.Settings;
            settings.AreDevToolsEnabled = false;
            settings.AreDefaultScriptDialogsEnabled = true;
            settings.AreDefaultContextMenusEnabled = true;
            settings.IsStatusBarEnabled = false;
            settings.IsZoomControlEnabled = true;
            settings.IsPasswordAutosaveEnabled = true;
            settings.IsGeneralAutofillEnabled = true;
            // Appends an app marker to the default user agent instead of replacing it.
            settings.UserAgent = settings.UserAgent + " FenmeTorWindows/0.1.0";

            // Handlers are attached only here. That is why the webViewReady guard matters: running
            // this block twice would register every handler twice.
            WebView.CoreWebView2.NavigationStarting += OnNavigationStarting;
            WebView.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
            WebView.CoreWebView2.SourceChanged += (_, _) => UpdateNavigationButtons();
            WebView.CoreWebView2.HistoryChanged += (_, _) => UpdateNavigationButtons();
            WebView.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
            // Any certificate error cancels the request and offers no bypass, matching the
            // HTTPS-only rule in BoxEndpoint.Parse.
            WebView.CoreWebView2.ServerCertificateErrorDetected += (_, args) => args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
            // Every permission request from the page is denied.
            WebView.CoreWebView2.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;

            webViewReady = true;
            return true;
        }
        catch (Exception exception) when (exception is WebView2RuntimeNotFoundException or InvalidOperationException)
        {
            // Only a missing runtime or an InvalidOperationException is handled here. The user may
            // open the installer page, then setup returns with the current origin prefilled.
            // webViewReady stays false, so the next connect tries initialization again.
            if (MessageBox.Show(
                "Для FenmeTor нужен бесплатный Microsoft Edge WebView2 Runtime. Открыть официальную страницу установки?",
                "Необходим WebView2",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information) == MessageBoxResult.Yes)
            {
                OpenExternal(WebViewRuntimeUrl);
            }

            ShowSetup(endpoint?.Origin);
            return false;
        }
    }

    /// <summary>
    /// Runs for every top-level navigation, including ones started by Navigate. It cancels when
    /// there is no endpoint or the address is not absolute.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs args)
    {
        PageProgress.Visibility = Visibility.Visible;
        if (endpoint is null || !Uri.TryCreate(args.Uri, UriKind.Absolute, out var destination))
        {
            args.Cancel = true;
            return;
        }

        if (!endpoint.IsSameOrigin(destination))
        {
            args.Cancel = true;
            PageProgress.Visibility = Visibility.Collapsed;
            OpenExternal(args.Uri);
        }
    }

    /// <summary>
    /// Success is not checked, so a failed load also hides the progress bar.
    /// </summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        PageProgress.Visibility = Visibility.Collapsed;
        UpdateNavigationButtons();
    }

    /// <summary>
    /// No new window is ever created. Same-origin targets replace the current page, other parseable
    /// addresses go to the system browser, and unparseable ones are dropped.
    /// </summary>
    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        args.Handled = true;
        if (endpoint is not null && Uri.TryCreate(args.Uri, UriKind.Absolute, out var destination))
        {
            if (endpoint.IsSameOrigin(destination))
            {
                WebView.CoreWebView2.Navigate(destination.AbsoluteUri);
            }
            else
            {
                OpenExternal(destination.AbsoluteUri);
            }
        }
    }

    /// <summary>
    /// Builds the menu anew on each click and opens it below the More button.
    /// </summary>
    private void ShowMoreMenu(object sender, RoutedEventArgs eventArgs)
    {
        var menu = new ContextMenu
        {
            PlacementTarget = MoreButton,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        var clearSession = new MenuItem { Header = "Очистить сессию" };
        clearSession.Click += async (_, _) => await ClearLocalStateAsync(false);
        var changeBox = new MenuItem { Header = "Сменить Box" };
        changeBox.Click += async (_, _) => await ClearLocalStateAsync(true);
        menu.Items.Add(clearSession);
        menu.Items.Add(new Separator());
        menu.Items.Add(changeBox);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Both menu items share this path after an OK confirmation. The profile's cookies, DOM storage
    /// and disk cache are cleared, and the stored origin is removed only when forgetOrigin is true.
    /// </summary>
    private async Task ClearLocalStateAsync(bool forgetOrigin)
    {
        var result = MessageBox.Show(
            forgetOrigin
                ? "Локальная сессия будет очищена, и вы сможете указать другой Box. Данные на сервере не изменятся."
                : "Локальные cookies и WebView-сессия будут очищены. Данные Box не изменятся.",
            forgetOrigin ? "Сменить Box" : "Очистить сессию",
            MessageBoxButton.OKCancel,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.OK)
        {
            return;
        }

        // Skipped before initialization, because the CoreWebView2 profile does not exist yet.
        if (webViewReady)
        {
            await WebView.CoreWebView2.Profile.ClearBrowsingDataAsync(
                CoreWebView2BrowsingDataKinds.AllDomStorage |
                CoreWebView2BrowsingDataKinds.Cookies |
                CoreWebView2BrowsingDataKinds.DiskCache);
        }

        if (forgetOrigin)
        {
            // Captured before endpoint is nulled so the setup field can be prefilled with the old
            // host.
            var displayHost = endpoint?.DisplayHost;
            originStore.Clear();
            endpoint = null;
            WebView.CoreWebView2.Navigate("about:blank");
            ShowSetup(displayHost);
        }
        else if (endpoint is not null)
        {
            // Reloads from the root so the page starts again with the emptied storage.
            WebView.CoreWebView2.Navigate(endpoint.Root.AbsoluteUri);
        }
    }

    /// <summary>
    /// Switches to the setup panel, focuses the field and clears any stale error. A blank
    /// initialValue keeps whatever text is already in the field.
    /// </summary>
    private void ShowSetup(string? initialValue = null)
    {
        BrowserPanel.Visibility = Visibility.Collapsed;
        SetupPanel.Visibility = Visibility.Visible;
        if (!string.IsNullOrWhiteSpace(initialValue))
        {
            DomainField.Text = initialValue;
            // Puts the caret at the end so the user can keep editing.
            DomainField.CaretIndex = DomainField.Text.Length;
        }
        DomainField.Focus();
        HideError();
    }

    private void SetConnecting(bool connecting)
    {
        ConnectButton.IsEnabled = !connecting;
        ConnectButton.Content = connecting ? "Проверяем Box…" : "Подключиться";
        DomainField.IsEnabled = !connecting;
        ConnectProgress.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        SetupError.Text = message;
        SetupError.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        SetupError.Text = string.Empty;
        SetupError.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Called from several WebView events and after navigating. It does nothing until the core is
    /// ready.
    /// </summary>
    private void UpdateNavigationButtons()
    {
        if (!webViewReady)
        {
            return;
        }
        BackButton.IsEnabled = WebView.CanGoBack;
        ForwardButton.IsEnabled = WebView.CanGoForward;
    }

    /// <summary>
    /// Invalid, and any value not listed, fall through to the generic hint with an example domain.
    /// </summary>
    private static string MessageFor(EndpointError error) => error switch
    {
        EndpointError.Empty => "Введите домен, на котором установлен Box.",
        EndpointError.InsecureTransport => "Для подключения нужен защищённый HTTPS-домен.",
        EndpointError.CredentialsNotAllowed => "Не добавляйте логин или пароль в адрес.",
        EndpointError.PathNotAllowed => "Укажите только домен Box, без пути к разделу.",
        EndpointError.QueryNotAllowed => "Укажите только домен, без параметров и якорей.",
        _ => "Проверьте адрес Box. Например: box.company.ru"
    };

    /// <summary>
    /// Hands the address to the system's default browser, so that nothing outside the Box opens in
    /// the embedded view.
    /// </summary>
    private static void OpenExternal(string uri) =>
        Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });

    /// <summary>
    /// Signals any pending verification to stop, then disposes the token source, the verifier with
    /// its HttpClient, and the view.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs eventArgs)
    {
        lifetime.Cancel();
        lifetime.Dispose();
        verifier.Dispose();
        WebView.Dispose();
    }
}
