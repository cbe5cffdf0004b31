// Stand-in for the host toolkit's data folders (Torrimex.Navsuite.DataCommon): the folder of a
// data type in the current schema's data, under the user's local application data folder.
using System;
using System.IO;

namespace Torrimex.Navsuite.DataCommon
{
    public enum DataType
    {
        nbf
    }

    public static class DataDirectoryHelper
    {
        /// <summary>
        /// Creates the folder when it is missing.
        /// </summary>
        public static string CurrentSchemaCurrentPath(DataType dataType)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Navsuite", "CurrentSchema", dataType.ToString());
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
