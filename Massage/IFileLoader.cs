/*
 * Contract that loads the file named by a string and returns a string for it.
 */
namespace Massage
{
    public interface IFileLoader
    {
        string Load(string file);
    }
}
