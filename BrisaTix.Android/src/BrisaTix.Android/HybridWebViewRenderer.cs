/*
 * Renders a HybridWebView as an Android WebView with JavaScript turned on. When an element is
 * attached, it gets a delegate that runs script strings in the WebView, and the WebView loads the
 * element's Uri from the app's assets. Navigations pass through HybridWebViewClient, which hands
 * each URL to ParseActionUrl. A hybrid: URL is cancelled and becomes a call of the element's
 * InvokeAction; any other URL loads as usual.
 */
using System;
using Android.Content;
using Android.Webkit;
using BrisaTix;
using BrisaTix.Droid;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(HybridWebView), typeof(HybridWebViewRenderer))]
namespace BrisaTix.Droid
{
    /// <summary>
    /// Shows the HybridWebView in an Android WebView: page navigations to "hybrid:action?data"
    /// invoke the registered action, and the element runs its JavaScript in the WebView.
    /// </summary>
    public class HybridWebViewRenderer : ViewRenderer<HybridWebView, Android.Webkit.WebView>
    {
        private const string ActionScheme = "hybrid:";
        private const string AssetBaseUrl = "file:///android_asset/";

        public HybridWebViewRenderer(Context context) : base(context)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<HybridWebView> e)
        {
            base.OnElementChanged(e);

            // The WebView is made once, on the first element change, and later changes reuse it.
            if (Control == null)
            {
                var webView = new Android.Webkit.WebView(Context);
                webView.Settings.JavaScriptEnabled = true;
                webView.SetWebViewClient(new HybridWebViewClient(this));
                SetNativeControl(webView);
            }
            if (e.NewElement != null)
            {
                // Control is read each time a script runs, and the null callback drops the
                // script's result.
                e.NewElement.SetJavascriptExecutor(javascript => Control.EvaluateJavascript(javascript, null));
                Control.LoadUrl(AssetBaseUrl + e.NewElement.Uri);
            }
        }

        /// <summary>
        /// Splits "hybrid:action?data" into the action and its URL-decoded data; null for any other URL.
        /// </summary>
        public static string[] ParseActionUrl(string url)
        {
            if (!url.StartsWith(ActionScheme, StringComparison.Ordinal))
            {
                return null;
            }
            string invocation = url.Substring(ActionScheme.Length);
            // Only the first '?' splits, so "hybrid:save?a=1?b" gives action "save" and data
            // "a=1?b".
            int dataStart = invocation.IndexOf('?');
            if (dataStart < 0)
            {
                // "hybrid:ping" gives {"ping", ""}, so missing data is an empty string and never
                // null.
                return new[] { invocation, "" };
            }
            // Only the data is unescaped: "hybrid:say?a%20b" gives {"say", "a b"}.
            return new[] { invocation.Substring(0, dataStart), Uri.UnescapeDataString(invocation.Substring(dataStart + 1)) };
        }

        private class HybridWebViewClient : WebViewClient
        {
            private readonly HybridWebViewRenderer m_Renderer;

            public HybridWebViewClient(HybridWebViewRenderer renderer)
            {
                m_Renderer = renderer;
            }

            public override bool ShouldOverrideUrlLoading(Android.Webkit.WebView view, string url)
            {
                string[] invocation = ParseActionUrl(url);
                if (invocation == null)
                {
                    // False lets the WebView load the URL itself.
                    return false;
                }
                m_Renderer.Element.InvokeAction(invocation[0], invocation[1]);
                // True cancels the navigation, so the page stays as it is.
                return true;
            }
        }
    }
}
