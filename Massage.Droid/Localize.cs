using System.Globalization;
using System.Threading;
using Xamarin.Forms;

[assembly: Dependency(typeof(Massage.Droid.Localize))]

namespace Massage.Droid
{
    /// <summary>
    /// The device's language from Android's default locale; SetLocale sets the thread's culture.
    /// </summary>
    public class Localize : ILocalize
    {
        public CultureInfo GetCurrentCultureInfo()
        {
            return new CultureInfo(Java.Util.Locale.Default.ToString().Replace("_", "-"));
        }

        public void SetLocale(CultureInfo ci)
        {
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;
        }
    }
}
