// Stand-in for the platform's share connector (NovelBase.NovelNetConnector). No share can be
// mounted here: the share is the local folder the platform config names as Localpath, created
// when missing, and GetServerPath returns it.
using System.IO;

namespace NovelBase.NovelNetConnector
{
    public static class NetworkConnection
    {
        private static string sharePath = null;

        public static void Connect(string serverPath, string localPath, string userName, string password)
        {
            sharePath = Path.GetFullPath(localPath.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(sharePath);
        }

        public static string GetServerPath()
        {
            return sharePath;
        }
    }
}
