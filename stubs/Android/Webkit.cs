// Stand-in for Mono.Android's Android.Webkit: the web view prints "LOAD: url" (LOAD FAILED when
// the app's asset is missing) and "JS: script" for the JavaScript it runs, and takes the page's
// navigations from the host (StandIn.Phone.Navigate) through its WebViewClient.
using System;
using System.IO;
using Android.Content;

namespace Android.Webkit
{
    public class WebView
    {
        private const string AssetBaseUrl = "file:///android_asset/";

        internal static WebView Current { get; private set; }

        private WebViewClient m_Client = new WebViewClient();

        public WebView(Context context)
        {
            Current = this;
        }

        public WebSettings Settings { get; } = new WebSettings();

        public void SetWebViewClient(WebViewClient client)
        {
            m_Client = client;
        }

        public void LoadUrl(string url)
        {
            bool found = !url.StartsWith(AssetBaseUrl) || File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", url.Substring(AssetBaseUrl.Length)));
            StandIn.Phone.Show((found ? "LOAD: " : "LOAD FAILED: ") + url);
        }

        public void EvaluateJavascript(string script, IValueCallback resultCallback)
        {
            if (Settings.JavaScriptEnabled)
            {
                StandIn.Phone.Show("JS: " + script);
            }
        }

        internal void Navigate(string url)
        {
            if (!m_Client.ShouldOverrideUrlLoading(this, url))
            {
                LoadUrl(url);
            }
        }
    }

    public class WebSettings
    {
        public bool JavaScriptEnabled { get; set; }
    }

    public class WebViewClient
    {
        public virtual bool ShouldOverrideUrlLoading(WebView view, string url) => false;
    }

    public interface IValueCallback
    {
    }
}
