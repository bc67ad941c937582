using System.Windows;
using Microsoft.Identity.Client.Extensibility;
using Microsoft.Web.WebView2.Wpf;

namespace LANDELIX.UI.Wpf.Services;

/// <summary>
/// "런처 내 로그인창": Microsoft 로그인 페이지를 런처 창 위의 WebView2 창으로 연다.
/// </summary>
public sealed class WpfLoginWebUi : ICustomWebUi
{
    public Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        => Application.Current.Dispatcher.InvokeAsync(() => Show(authorizationUri, redirectUri, cancellationToken)).Task.Unwrap();

    private static Task<Uri> Show(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
    {
        var result = new TaskCompletionSource<Uri>();
        var webView = new WebView2();
        var window = new Window
        {
            Title = "Microsoft 로그인",
            Width = 480,
            Height = 640,
            Owner = Application.Current.MainWindow,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = webView,
        };
        // The first navigation to the redirect address carries the authorization code.
        webView.NavigationStarting += (_, e) =>
        {
            if (!e.Uri.StartsWith(redirectUri.OriginalString, StringComparison.OrdinalIgnoreCase)) return;
            e.Cancel = true;
            result.TrySetResult(new Uri(e.Uri));
            window.Close();
        };
        // Closing the window without a code cancels the sign-in.
        window.Closed += (_, _) => { result.TrySetCanceled(); webView.Dispose(); };
        var registration = cancellationToken.Register(() => window.Dispatcher.BeginInvoke(window.Close));
        result.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        webView.Source = authorizationUri;
        window.Show();
        return result.Task;
    }
}
