/*
 * Holds two path strings for one document, one in serverPath and one in webPath, with no
 * behaviour.
 */
namespace POSSvr
{
    public class DocPaths
    {
        public string serverPath;
        public string webPath;
    }
}
