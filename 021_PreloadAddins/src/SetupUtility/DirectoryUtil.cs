using System;
using System.IO;

namespace GarneVel.SetupUtility.Utilities
{
    public static class DirectoryUtil
    {
        /// <summary>Deletes the folder and all it holds; false (and the error to onError) when that fails.</summary>
        public static bool TryDeleteDirectory(string path, Action<Exception> onError)
        {
            try
            {
                if(Directory.Exists(path))
                    Directory.Delete(path, true);
                return true;
            }
            catch(Exception e)
            {
                onError?.Invoke(e);
                return false;
            }
        }
    }
}
