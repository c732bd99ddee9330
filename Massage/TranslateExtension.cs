/*
 * Serves as a XAML markup extension that looks up the resource key in Text and returns the
 * localized string. It uses the device culture on iOS and Android, and falls back to the key
 * itself when no entry is found.
 */
using System;
using System.Reflection;
using System.Resources;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Massage
{
    [ContentProperty ("Text")]
    public class TranslateExtension : IMarkupExtension
    {
        
    readonly System.Globalization.CultureInfo ci;
        const string ResourceId = "Massage.Resx.Resources";
        public TranslateExtension ()
        {
            // On any other platform ci stays null, so GetString uses the thread's current UI
            // culture.
            if (Device.OS == TargetPlatform.iOS || Device.OS == TargetPlatform.Android) {
                ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo ();
            }

           
        }

        public string Text { get; set; }

        public object ProvideValue (IServiceProvider serviceProvider)
        {
            if (Text == null)
                return string.Empty;
            
            ResourceManager resmgr = new ResourceManager(ResourceId, typeof(TranslateExtension).GetTypeInfo().Assembly);

            var translatedText = resmgr.GetString(Text, ci);

            // A missing entry shows the raw key rather than blank text.
            if (translatedText == null)
                translatedText = Text;

            return translatedText;
        }
    }
}
