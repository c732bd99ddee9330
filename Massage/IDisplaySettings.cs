/*
 * Contract reporting the display's height and width as integers.
 */
namespace Massage
{
    public interface IDisplaySettings
    {
        int GetHeight();
        int GetWidth();
    }
}
