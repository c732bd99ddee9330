/*
 * Callback contract invoked when the language changes.
 */
namespace Massage
{
    public interface ILanguage
    {
        void OnLanguageChanged();
    }
}
