// Stand-in of Xamarin.Forms.Platform.Android: Forms.Init, FormsAppCompatActivity and the renderer
// bases that the app's renderers extend, with only the members that the app calls. Pages are shown
// by Platform.cs.
using System;
using System.ComponentModel;
using Android.OS;
using AndroidHost;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static global::Android.Content.Context Context { get; private set; }

        /// <summary>What Forms.Init does on a phone: the platform services, the system resources,
        /// the registrations of the app's assemblies, the alert signal.</summary>
        public static void Init(global::Android.Content.Context activity, Bundle bundle)
        {
            Context = activity;
            AndroidHost.Platform.Init();
        }
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public class FormsAppCompatActivity : global::Android.App.Activity
    {
        Application application;
        bool started;

        protected void LoadApplication(Application application)
        {
            this.application = application;
            AndroidHost.Platform.Load(application);
        }

        protected override void OnStart()
        {
            base.OnStart();
            if (application == null) return;
            if (started) application.SendResume();
            else {
                started = true;
                application.SendStart();
                AndroidHost.Platform.ShowMainPage();
            }
        }

        protected override void OnStop()
        {
            base.OnStop();
            if (application != null) application.SendSleep();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement) { OldElement = oldElement; NewElement = newElement; }
        public TElement OldElement { get; private set; }
        public TElement NewElement { get; private set; }
    }

    public interface IVisualElementRenderer
    {
        VisualElement Element { get; }
        void SetElement(VisualElement element);
    }

    public class VisualElementRenderer<TElement> : global::Android.Views.ViewGroup, IVisualElementRenderer where TElement : VisualElement
    {
        public TElement Element { get; private set; }
        VisualElement IVisualElementRenderer.Element { get { return Element; } }

        public void SetElement(VisualElement element)
        {
            var old = Element;
            Element = (TElement)element;
            element.IsPlatformEnabled = true;
            OnElementChanged(new ElementChangedEventArgs<TElement>(old, Element));
            element.PropertyChanged += (s, e) => OnElementPropertyChanged(s, e);
        }

        protected virtual void OnElementChanged(ElementChangedEventArgs<TElement> e) { }
        protected virtual void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e) { }
    }

    public class ViewRenderer<TView, TNativeView> : VisualElementRenderer<TView> where TView : View where TNativeView : global::Android.Views.View
    {
        public TNativeView Control { get; private set; }
        protected void SetNativeControl(TNativeView control) { Control = control; }
    }

    public class ViewRenderer : ViewRenderer<View, global::Android.Views.View> { }

    public class LabelRenderer : ViewRenderer<Label, global::Android.Widget.TextView>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Label> e)
        {
            if (Control == null) SetNativeControl(new global::Android.Widget.TextView());
            base.OnElementChanged(e);
        }
    }

    public class ButtonRenderer : ViewRenderer<Button, global::Android.Widget.Button>
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Button> e)
        {
            if (Control == null) SetNativeControl(new global::Android.Widget.Button());
            base.OnElementChanged(e);
        }
    }

    /// <summary>Loads the element's source into its Android WebView, then raises Navigated on the
    /// main thread; runs Eval's script.</summary>
    public class WebViewRenderer : ViewRenderer<WebView, global::Android.Webkit.WebView>, IWebViewDelegate
    {
        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            if (Control == null) SetNativeControl(new global::Android.Webkit.WebView());
            base.OnElementChanged(e);
            ((IWebViewController)e.NewElement).EvalRequested += (s, r) => Control.EvaluateJavascript(r.Script, null);
            load();
        }

        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == WebView.SourceProperty.PropertyName) load();
        }

        void load()
        {
            var source = Element.Source;
            if (source == null) return;
            source.Load(this);
            var element = Element;
            var url = Control.Url;
            // Navigated always reports success, 50 ms after the source is handed to the control,
            // where Xamarin.Forms raises it when the page has finished loading, with the load's
            // real result.
            Looper.Post(() => element.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url, WebNavigationResult.Success)), 50);
        }

        public void LoadHtml(string html, string baseUrl) { Control.LoadDataWithBaseURL(baseUrl, html, "text/html", "UTF-8", null); }
        public void LoadUrl(string url) { Control.LoadUrl(url); }
    }

    public abstract class PlatformEffect : PlatformEffect<global::Android.Views.ViewGroup, global::Android.Views.View> { }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class ExportRendererAttribute : HandlerAttribute
    {
        public ExportRendererAttribute(Type handler, Type target) : base(handler, target) { }
    }

    public static class ColorExtensions
    {
        public static global::Android.Graphics.Color ToAndroid(this Color self)
        {
            return new global::Android.Graphics.Color((int)(self.R * 255), (int)(self.G * 255), (int)(self.B * 255), (int)(self.A * 255));
        }
    }
}

namespace Xamarin.Forms.Platform.Android.FastRenderers
{
    public static class ImageElementManager { }
}
