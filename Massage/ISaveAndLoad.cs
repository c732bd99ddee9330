/*
 * Contract for saving, appending to, reading and deleting text files identified by filename.
 */
namespace Massage
{
    public interface ISaveAndLoad
    {
        void SaveText(string filename, string text);
        string LoadText(string filename);

        void SaveTextAppend(string filename, string text);
        void DeleteFile(string filename);
        
    }
}
