// Stand-in for Xamarin.Forms.Platform.Android: the activity that loads the application (creating
// the page's renderer found through [assembly: ExportRenderer]) and hands it the back button,
// the view renderer, and Color.ToAndroid. Only the members that BrisaTix and SytaRia call.
using System;
using System.Linq;
using System.Reflection;
using Android.Content;
using AndroidX.Fragment.App;

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : FragmentActivity
    {
        protected void LoadApplication(Application application)
        {
            View content = ((ContentPage)application.MainPage).Content;
            // Only the page's Content gets a renderer: the first exported one whose handler is
            // exactly the view's type. With no match, First throws, whereas Xamarin.Forms falls
            // back to a base type's renderer.
            Type rendererType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => assembly.GetCustomAttributes<ExportRendererAttribute>())
                .First(export => export.Handler == content.GetType()).Target;
            ((IVisualElementRenderer)Activator.CreateInstance(rendererType, this)).SetElement(content);
        }

        public override void OnBackPressed()
        {
            if (!Application.Current.MainPage.SendBackButtonPressed())
            {
                base.OnBackPressed();
            }
        }
    }

    public interface IVisualElementRenderer
    {
        void SetElement(View element);
    }

    public class ViewRenderer<TView, TNativeView> : IVisualElementRenderer where TView : View where TNativeView : class
    {
        protected ViewRenderer(Context context)
        {
            Context = context;
        }

        protected Context Context { get; }
        public TView Element { get; private set; }
        public TNativeView Control { get; private set; }

        protected void SetNativeControl(TNativeView control)
        {
            Control = control;
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TView> e)
        {
        }

        public void SetElement(View element)
        {
            TView oldElement = Element;
            Element = (TView)element;
            OnElementChanged(new ElementChangedEventArgs<TView>(oldElement, Element));
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            NewElement = newElement;
        }

        public TElement NewElement { get; }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }
    }
}
