// Stand-in of the Android host's Xamarin.Forms platform: the platform services that Forms.Init
// sets, the renderers made for each element of a shown page, its layout at the screen's size,
// and what the screen shows.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidHost
{
    /// <summary>
    /// Init installs the stubbed services and an alert handler that shows Forms alerts as host
    /// dialogs. Load gives a renderer to each visual element of the main page and to each one added
    /// later. Pushed or popped pages get appearing and disappearing calls and a relayout at 360 by
    /// 640. Screen writes the current page's named or texted elements as text.
    /// </summary>
    public static class Platform
    {
        public const double Width = 360, Height = 640;
        static readonly ConditionalWeakTable<Element, IVisualElementRenderer> renderers = new ConditionalWeakTable<Element, IVisualElementRenderer>();
        static Application application;

        internal static void Init()
        {
            Device.PlatformServices = new Services();
            Device.Info = new Info();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResources>();
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute) });
            MessagingCenter.Subscribe<Page, AlertArguments>(typeof(Platform), Page.AlertSignalName, (page, a) =>
                Host.ShowDialog(Host.TopActivity, a.Title, a.Message, a.Accept ?? a.Cancel, a.Accept == null ? null : a.Cancel, ok => a.SetResult(a.Accept != null && ok)));
        }

        internal static void Load(Application app)
        {
            application = app;
            var root = app.MainPage;
            attach(root);
            root.DescendantAdded += (s, e) => attach(e.Element);
            var navigation = root as NavigationPage;
            if (navigation == null) return;
            navigation.Pushed += (s, e) => {
                var stack = navigation.Navigation.NavigationStack;
                if (stack.Count > 1) stack[stack.Count - 2].SendDisappearing();
                e.Page.SendAppearing();
                Relayout();
            };
            navigation.Popped += (s, e) => {
                e.Page.SendDisappearing();
                navigation.CurrentPage.SendAppearing();
                Relayout();
            };
        }

        internal static void ShowMainPage()
        {
            application.MainPage.SendAppearing();
            Relayout();
        }

        public static Application Application { get { return application; } }

        public static Page CurrentPage
        {
            get {
                var navigation = application.MainPage as NavigationPage;
                return navigation != null ? navigation.CurrentPage : application.MainPage;
            }
        }

        /// <summary>A renderer for the element and each of its descendants, by the registrations.</summary>
        static void attach(Element element)
        {
            foreach (var e in new[] { element }.Concat(element.Descendants())) {
                var visual = e as VisualElement;
                IVisualElementRenderer renderer;
                if (visual == null || renderers.TryGetValue(e, out renderer)) continue;
                var type = Registrar.Registered.GetHandlerType(e.GetType()) ?? typeof(VisualElementRenderer<VisualElement>);
                renderer = (IVisualElementRenderer)Activator.CreateInstance(type);
                renderers.Add(e, renderer);
                renderer.SetElement(visual);
            }
        }

        internal static IVisualElementRenderer RendererOf(Element element)
        {
            IVisualElementRenderer renderer;
            return renderers.TryGetValue(element, out renderer) ? renderer : null;
        }

        /// <summary>Lays the current page out at the screen's size, as the phone does.</summary>
        public static void Relayout()
        {
            var page = CurrentPage;
            if (page == null) return;
            page.Layout(new Rectangle(0, 0, Width, Height));
            page.ForceLayout();
            foreach (var layout in page.Descendants().OfType<Layout>().ToArray())
                if (layout.IsVisible) layout.ForceLayout();
        }

        /// <summary>The x:Name of each named element of the page.</summary>
        internal static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            foreach (var field in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)) {
                if (field.GetCustomAttributes(typeof(System.CodeDom.Compiler.GeneratedCodeAttribute), false).Length == 0) continue;
                var element = field.GetValue(page) as Element;
                if (element != null && !names.ContainsKey(element)) names[element] = field.Name;
            }
            return names;
        }

        internal static string TextOf(Element element)
        {
            var property = element.GetType().GetProperty("Text", typeof(string));
            return property == null ? null : (string)property.GetValue(element);
        }

        /// <summary>The picture an element shows: an Image's source, or an image button's Normal one.</summary>
        internal static string ImageOf(Element element)
        {
            var property = element.GetType().GetProperty(element is Image ? "Source" : "Normal", typeof(ImageSource));
            var file = property == null ? null : property.GetValue(element) as FileImageSource;
            return file == null ? null : file.File;
        }

        /// <summary>The visible elements of the page, in drawing order: shown, and not moved off the screen.</summary>
        internal static IEnumerable<VisualElement> Visible(Element element, double x = 0)
        {
            var visual = element as VisualElement;
            if (visual != null) {
                if (!visual.IsVisible) yield break;
                x += visual.Bounds.X + visual.TranslationX;
                if (!(visual is Page) && (x >= Width || x + visual.Bounds.Width <= 0)) yield break;
                yield return visual;
                if (TextOf(visual) != null) yield break;
            }
            foreach (var child in element.LogicalChildren.ToArray())
                foreach (var v in Visible(child, x)) yield return v;
        }

        public static string Screen()
        {
            var page = CurrentPage;
            var names = Names(page);
            var s = new StringBuilder();
            s.AppendLine("== " + page.GetType().Name + "  status bar " + Host.StatusBarColor);
            foreach (var v in Visible(page)) {
                string name, text = TextOf(v);
                names.TryGetValue(v, out name);
                var web = RendererOf(v) as WebViewRenderer;
                var image = name == null ? ImageOf(v) : null;
                if (name == null && string.IsNullOrEmpty(text) && web == null && image == null) continue;
                s.Append("  ").Append(name ?? "-");
                if (image != null) s.Append(" image=").Append(image);
                if (!string.IsNullOrEmpty(text)) s.Append(" \"").Append(text).Append('"');
                if (v.Opacity < 1) s.Append(" opacity=").Append(v.Opacity.ToString("0.##"));
                if (v is Button) s.Append(" bg=").Append(v.BackgroundColor.ToAndroid());
                if (web != null && web.Control != null) s.Append(" web=").Append(web.Control.Html != null ? "page \"" + title(web.Control.Html) + "\"" : web.Control.Url).Append(" script=").Append(web.Control.LastScript);
                s.AppendLine();
            }
            foreach (var d in Host.Dialogs) s.AppendLine("  dialog: " + d);
            foreach (var n in Host.Notifications) s.AppendLine("  notification: " + n);
            return s.ToString();
        }

        static string title(string html)
        {
            int a = html.IndexOf("<title>"), b = html.IndexOf("</title>");
            return a >= 0 && b > a ? html.Substring(a + 7, b - a - 7) : "";
        }

        class Services : IPlatformServices
        {
            public bool IsInvokeRequired { get { return !Looper.IsMainThread; } }
            /// <summary>
            /// The theme is always Light here, whereas Xamarin.Forms on Android reports the
            /// system's night-mode setting.
            /// </summary>
            public OSAppTheme RequestedTheme { get { return OSAppTheme.Light; } }
            public string RuntimePlatform { get { return Device.Android; } }
            public void BeginInvokeOnMainThread(Action action) { Looper.Post(action); }
            public Ticker CreateTicker() { return new FrameTicker(); }
            public Assembly[] GetAssemblies() { return AppDomain.CurrentDomain.GetAssemblies(); }
            public string GetHash(string input) { return GetMD5Hash(input); }
            public string GetMD5Hash(string input)
            {
                using (var md5 = System.Security.Cryptography.MD5.Create())
                    return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
            public Color GetNamedColor(string name) { return Color.Default; }
            public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
            {
                switch (size) {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                default: return 14;
                }
            }
            /// <summary>Text is measured at about 0.6 of its font size a character, one line high.</summary>
            public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
            {
                var text = TextOf(view) ?? "";
                var font = view.GetType().GetProperty("FontSize", typeof(double));
                double size = font != null ? (double)font.GetValue(view) : 14;
                if (size <= 0) size = 14;
                var width = Math.Min(widthConstraint, text.Length * size * 0.6);
                return new SizeRequest(new Size(width, size * 1.3));
            }
            /// <summary>
            /// Streams and isolated storage throw here; on Android, Forms downloads the URI and
            /// gives the app's isolated storage.
            /// </summary>
            public Task<System.IO.Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) { throw new NotSupportedException(); }
            public IIsolatedStorageFile GetUserStoreForApplication() { throw new NotSupportedException(); }
            /// <summary>
            /// A URI is only printed, where Android would start an activity to view it.
            /// </summary>
            public void OpenUriAction(Uri uri) { Console.WriteLine("[system] open " + uri); }
            public void QuitApplication() { }
            public void StartTimer(TimeSpan interval, Func<bool> callback) { Looper.StartTimer(interval, callback); }
        }

        /// <summary>Animation frames every 16 ms on the main thread while Forms animates.</summary>
        class FrameTicker : Ticker
        {
            bool on;
            protected override void EnableTimer()
            {
                if (on) return;
                on = true;
                Looper.StartTimer(TimeSpan.FromMilliseconds(16), () => { if (on) SendSignals(-1); return on; });
            }
            protected override void DisableTimer() { on = false; }
        }

        class Info : DeviceInfo
        {
            /// <summary>
            /// The screen is fixed at 360 by 640 at scale 3, not read from the device's display as
            /// on Android.
            /// </summary>
            public override Size PixelScreenSize { get { return new Size(Width * 3, Height * 3); } }
            public override Size ScaledScreenSize { get { return new Size(Width, Height); } }
            public override double ScalingFactor { get { return 3; } }
        }

        class SystemResources : ISystemResourcesProvider
        {
            public IResourceDictionary GetSystemResources() { return new ResourceDictionary(); }
        }
    }
}
