using System;
using System.Collections.Generic;

namespace BrisaTix
{
    /// <summary>
    /// This is a WebView that is able to call into the host forms container 
    /// via registered action hooks. Invocations are done via simple URL 
    /// navigation in the web view.
    /// </summary>
    public class HybridWebView : Xamarin.Forms.View
    {
        public static readonly Xamarin.Forms.BindableProperty UriProperty = Xamarin.Forms.BindableProperty.Create("Uri", typeof(string), typeof(HybridWebView), default(string));
        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }

        Dictionary<string, Action<string>> actions;
        Action<string> JSExecutorCallback;

        /// <summary>
        /// Creates the hybrid web view.
        /// </summary>
        public HybridWebView()
        {
            actions = new Dictionary<string, Action<string>>();
        }

        public void RegisterAction(string actionName, Action<string> callback)
        {
            // Dictionary.Add throws on a duplicate name, so each action can be registered only
            // once until Cleanup.
            actions.Add(actionName, callback);
        }

        public void Cleanup()
        {
            // Removes the actions only; the JavaScript executor stays set.
            actions.Clear();
        }

        public void SetJavascriptExecutor(Action<string> callback)
        {
            JSExecutorCallback = callback;
        }

        public void ExecuteJavascript(string javascript)
        {
            // If no executor has been set, the script is silently dropped.
            if (JSExecutorCallback != null)
            {
                JSExecutorCallback.Invoke(javascript);
            }
        }

        public void InvokeAction(string actionName, string data)
        {
            if (actionName == null || data == null)
            {
                return;
            }

            // An unregistered action name throws KeyNotFoundException. A null name or null data is
            // silently ignored above.
            actions[actionName].Invoke(data);
        }
    }
}
