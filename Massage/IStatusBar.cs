/*
 * Contract to set the status bar to a given Xamarin.Forms color.
 */
using Xamarin.Forms;

namespace Massage
{
    public interface IStatusBar
    {
        void SetStatusBar(Color color);
    }
}
