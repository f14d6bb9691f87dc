using System;
using System.IO;
using System.Reflection;

namespace MelbeMex.Sys.IO
{
    /// <summary>
    /// Resolves filenames for the satelyte applicaiton. If the file name is rooted, it is left alone, else
    /// it is resolved from the excecuting DLL path
    /// </summary>
    public class SatelliteFile
    {
        private static string _applicationPath;

        /// <summary>
        /// CodeBase is a URI, so the "file:\" prefix that GetDirectoryName leaves is removed to get
        /// a plain path.
        /// </summary>
        static SatelliteFile() 
        {
            //Setup the Application path
            _applicationPath = Path.GetDirectoryName (Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (_applicationPath.StartsWith ("file:\\"))
            {
                _applicationPath = _applicationPath.Remove (0, 6);
            }
        }

        /// <summary>
        /// Satellite standardized file name resolution
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public static string ResolveFileName(string fileName)
        {
            if (fileName == null)
            {
                return null;
            }
            // Rooted paths are returned unchanged, and null returns null.
            if (!Path.IsPathRooted(fileName))
            {
                fileName = Path.Combine(_applicationPath, fileName);
            }
            return fileName;
        }
    }
}
