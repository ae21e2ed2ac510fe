// Stand-in for the rest of Mono.Android that BrisaTix and SytaRia call: Android.OS (Bundle,
// Build), Android.Runtime, Android.Resource, Android.Net.Uri, Android.Graphics.Color,
// Android.Views.Window (flag changes printed as "WINDOW: ...") and Android.Widget.Toast
// (printed as "TOAST: text").
using System;

namespace Android
{
    public partial class Resource
    {
    }
}

namespace Android.OS
{
    public class Bundle
    {
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This always reports R (API 30), whereas Android gives the running device's level, so
            /// checks for later versions fail here.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.R;
        }
    }

    public enum BuildVersionCodes
    {
        Lollipop = 21,
        R = 30,
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute
    {
    }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string m_Text;

        private Uri(string text)
        {
            m_Text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => m_Text;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        private readonly int m_R, m_G, m_B, m_A;

        public Color(int r, int g, int b, int a)
        {
            m_R = r;
            m_G = g;
            m_B = b;
            m_A = a;
        }

        public override string ToString() => $"#{m_A:X2}{m_R:X2}{m_G:X2}{m_B:X2}";
    }
}

namespace Android.Views
{
    public class Window
    {
        public void AddFlags(WindowManagerFlags flags) => StandIn.Phone.Show($"WINDOW: add flags {flags}");
        public void ClearFlags(WindowManagerFlags flags) => StandIn.Phone.Show($"WINDOW: clear flags {flags}");
        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => StandIn.Phone.Show($"WINDOW: set flags {flags} (mask {mask})");
        public void SetStatusBarColor(Android.Graphics.Color color) => StandIn.Phone.Show($"WINDOW: status bar color {color}");
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        TranslucentStatus = 0x4000000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }
}

namespace Android.Widget
{
    public class Toast
    {
        private string m_Text;

        /// <summary>
        /// The context and duration are ignored, so long and short toasts print alike.
        /// </summary>
        public static Toast MakeText(Android.Content.Context context, string text, ToastLength duration) => new Toast { m_Text = text };

        public void Show() => StandIn.Phone.Show("TOAST: " + m_Text);
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }
}
