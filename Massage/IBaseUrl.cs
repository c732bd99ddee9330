/*
 * Contract whose single Get method returns a string used as the base URL.
 */
namespace Massage
{
    public interface IBaseUrl
    {
        string Get();
    }
}
