// Stand-in for Xamarin.Forms (core): the application with its properties kept in memory, pages,
// views, the main-thread dispatcher (the stand-in phone's UI thread), DependencyService (finds
// the [assembly: Dependency] registrations of the loaded assemblies), DisplayAlert (shown through
// the Android AlertDialog stand-in) and the iOS platform configuration. Only the members that
// BrisaTix and SytaRia call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Forms
{
    public class Application
    {
        public Application()
        {
            Current = this;
        }

        public static Application Current { get; private set; }

        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        public Page MainPage { get; set; }

        /// <summary>
        /// This completes at once without writing anything, while Xamarin.Forms serializes
        /// Properties to storage so they survive a restart.
        /// </summary>
        public Task SavePropertiesAsync() => Task.CompletedTask;

        protected virtual void OnStart()
        {
        }

        protected virtual void OnSleep()
        {
        }

        protected virtual void OnResume()
        {
        }
    }

    public class BindableObject
    {
        private readonly Dictionary<BindableProperty, object> m_Values = new Dictionary<BindableProperty, object>();

        public object GetValue(BindableProperty property) => m_Values.TryGetValue(property, out object value) ? value : property.DefaultValue;

        public void SetValue(BindableProperty property, object value)
        {
            m_Values[property] = value;
        }
    }

    public sealed class BindableProperty
    {
        internal object DefaultValue { get; private set; }

        public static BindableProperty Create(string propertyName, Type returnType, Type declaringType, object defaultValue)
        {
            // Only the default value is kept, and the name and types are ignored, whereas
            // Xamarin.Forms records them and checks values against the return type.
            return new BindableProperty { DefaultValue = defaultValue };
        }
    }

    public class View : BindableObject
    {
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
    }

    public struct LayoutOptions
    {
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions();
    }

    public class Label : View
    {
        public string Text { get; set; }
    }

    public struct Thickness
    {
        /// <summary>
        /// The four values are dropped, so a Thickness carries no sizes here, unlike Xamarin.Forms,
        /// whose Left, Top, Right and Bottom hold them.
        /// </summary>
        public Thickness(double left, double top, double right, double bottom)
        {
        }
    }

    public struct Color
    {
        public double R { get; private set; }
        public double G { get; private set; }
        public double B { get; private set; }
        public double A { get; private set; }

        public static Color FromRgb(int r, int g, int b) => new Color { R = r / 255.0, G = g / 255.0, B = b / 255.0, A = 1 };
    }

    public class Page : BindableObject
    {
        public Thickness Padding { get; set; }

        public Task DisplayAlert(string title, string message, string cancel) => DisplayAlert(title, message, null, cancel);

        public Task<bool> DisplayAlert(string title, string message, string accept, string cancel)
        {
            TaskCompletionSource<bool> answer = new TaskCompletionSource<bool>();
            Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(Android.App.Application.Context).SetTitle(title).SetMessage(message);
            if (accept != null)
            {
                builder.SetPositiveButton(accept, (sender, args) => answer.TrySetResult(true));
            }
            builder.SetNegativeButton(cancel, (sender, args) => answer.TrySetResult(false)).Create().Show();
            return answer.Task;
        }

        public bool SendBackButtonPressed() => OnBackButtonPressed();

        protected virtual bool OnBackButtonPressed() => false;

        public IPlatformElementConfiguration<T, Page> On<T>() where T : IConfigPlatform => new PlatformElementConfiguration<T>();

        private class PlatformElementConfiguration<T> : IPlatformElementConfiguration<T, Page> where T : IConfigPlatform
        {
        }
    }

    public class ContentPage : Page
    {
        public View Content { get; set; }
    }

    public static class Device
    {
        public const string iOS = "iOS";
        public const string Android = "Android";

        public static string RuntimePlatform { get; internal set; }

        public static void BeginInvokeOnMainThread(Action action) => StandIn.Phone.Post(action);
    }

    public static class DependencyService
    {
        private static readonly Dictionary<Type, object> s_Instances = new Dictionary<Type, object>();

        internal static void Reset()
        {
            lock (s_Instances)
            {
                s_Instances.Clear();
            }
        }

        public static T Get<T>() where T : class
        {
            Type implementor = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetCustomAttributes<DependencyAttribute>())
                .Select(dependency => dependency.Implementor)
                .FirstOrDefault(type => typeof(T).IsAssignableFrom(type));
            if (implementor == null)
            {
                return null;
            }
            lock (s_Instances)
            {
                if (!s_Instances.TryGetValue(implementor, out object instance))
                {
                    s_Instances[implementor] = instance = Activator.CreateInstance(implementor);
                }
                return (T)instance;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class DependencyAttribute : Attribute
    {
        public DependencyAttribute(Type implementorType)
        {
            Implementor = implementorType;
        }

        internal Type Implementor { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : Attribute
    {
        public ExportRendererAttribute(Type handler, Type target)
        {
            Handler = handler;
            Target = target;
        }

        internal Type Handler { get; }
        internal Type Target { get; }
    }

    public interface IConfigPlatform
    {
    }

    public interface IPlatformElementConfiguration<out TPlatform, out TElement> where TPlatform : IConfigPlatform
    {
    }

    /// <summary>Stand-in for Xamarin.Forms.Platform.Android's Forms: makes the runtime platform Android.</summary>
    public static class Forms
    {
        public static void Init(Android.Content.Context activity, Android.OS.Bundle bundle)
        {
            // Only RuntimePlatform is set here, while the real Init also sets up the Android
            // platform services the framework needs.
            Device.RuntimePlatform = Device.Android;
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    public sealed class iOS : IConfigPlatform
    {
    }
}

namespace Xamarin.Forms.PlatformConfiguration.iOSSpecific
{
    public static class Page
    {
        /// <summary>
        /// The value is discarded and the configuration is returned unchanged, whereas
        /// Xamarin.Forms stores it on the page, where only iOS acts on it.
        /// </summary>
        public static IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> SetUseSafeArea(this IPlatformElementConfiguration<iOS, Xamarin.Forms.Page> config, bool value) => config;
    }
}
