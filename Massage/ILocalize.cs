/*
 * Contract to read the current culture and to set a new locale from a CultureInfo.
 */
using System.Globalization;

namespace Massage
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        void SetLocale(CultureInfo ci);
    }
}
