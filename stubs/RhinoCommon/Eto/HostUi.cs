// Stand-in for RhinoCommon: Rhino's own windowing. Rhino shows the plug-in's Eto windows and a user acts
// on them; here the host (or a test) does that through HostUi, on the headless Eto platform.
using System.ComponentModel;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.Hosting;

public static class HostUi
{
    static readonly List<Window> open = [];
    static HeadlessPlatform? platform;
    static Screen? screen;

    /// <summary>Called when a dialog is shown modally (before ShowModal returns) or a form is shown.</summary>
    public static Action<Window>? WindowShown { get; set; }

    /// <summary>Forms and dialogs shown and not yet closed.</summary>
    public static IReadOnlyList<Window> OpenWindows { get { lock (open) return [.. open]; } }

    /// <summary>Installs the headless Eto platform (idempotent).</summary>
    public static void Initialize()
    {
        lock (open)
        {
            if (platform is null)
                _ = new Application(platform = new HeadlessPlatform());
            else if (Platform.Instance is null)
                Platform.Initialize(platform);
        }
    }

    /// <summary>A user's click on the button: raises Click through Eto's callback.</summary>
    public static void Click(Button button) => Callback<Button.ICallback>(button).OnClick(button, EventArgs.Empty);

    /// <summary>The page navigates to the URI: raises DocumentLoading; false if a handler cancelled it, else DocumentLoaded follows.</summary>
    public static bool Navigate(WebView view, Uri uri)
    {
        var callback = Callback<WebView.ICallback>(view);
        var loading = new WebViewLoadingEventArgs(uri, true);
        callback.OnDocumentLoading(view, loading);
        if (loading.Cancel)
            return false;
        HeadlessHandler.Of(view).Values["Url"] = uri;
        callback.OnNavigated(view, new WebViewLoadedEventArgs(uri));
        callback.OnDocumentLoaded(view, new WebViewLoadedEventArgs(uri));
        return true;
    }

    /// <summary>Scripts the page was asked to run (ExecuteScript/ExecuteScriptAsync).</summary>
    public static IReadOnlyList<string> ExecutedScripts(WebView view) => [.. HeadlessHandler.Of(view).Scripts];

    /// <summary>The HTML last loaded with LoadHtml, or null.</summary>
    public static string? Html(WebView view) => HeadlessHandler.Of(view).Html;

    internal static Screen Screen => screen ??= NewScreen();

    internal static Form MainWindow => field ??= new Form { Title = "Rhino" };

    internal static void Show(Window window)
    {
        lock (open)
        {
            if (open.Contains(window))
                return;
            open.Add(window);
        }
        Callback<Window.ICallback>(window).OnLoadComplete(window, EventArgs.Empty);
        foreach (var view in window.Children.OfType<WebView>())
            if (HeadlessHandler.Of(view).PendingLoad is { } uri)
                Load(view, uri);
        try
        {
            WindowShown?.Invoke(window);
        }
        finally
        {
            if (window is Dialog)
                Close(window); // a modal dialog is closed when ShowModal returns (as by its close box if still open)
        }
    }

    internal static void Close(Window window)
    {
        lock (open)
            if (!open.Contains(window))
                return;
        var callback = Callback<Window.ICallback>(window);
        var closing = new CancelEventArgs();
        callback.OnClosing(window, closing);
        if (closing.Cancel)
            return;
        lock (open)
            open.Remove(window);
        callback.OnClosed(window, EventArgs.Empty);
    }

    // The page loads once its window is shown.
    internal static void Load(WebView view, Uri uri)
    {
        var handler = HeadlessHandler.Of(view);
        handler.PendingLoad = uri;
        if (view.ParentWindow is not { } window || !OpenWindows.Contains(window))
            return;
        handler.PendingLoad = null;
        handler.Values["Url"] = uri;
        Callback<WebView.ICallback>(view).OnDocumentLoaded(view, new WebViewLoadedEventArgs(uri));
    }

    static T Callback<T>(Widget widget) => (T)((ICallbackSource)widget).Callback;

    static Screen NewScreen()
    {
        var handler = (Screen.IHandler)HeadlessHandler.Create(typeof(Screen.IHandler));
        var values = ((HeadlessHandler)handler).Values;
        values["Bounds"] = values["WorkingArea"] = new RectangleF(0, 0, 1920, 1080);
        (values["Scale"], values["RealScale"], values["BitsPerPixel"], values["IsPrimary"]) = (1f, 1f, 32, true);
        return new Screen(handler);
    }
}
