/*
 * Stores one capture settings object per view as an XML file and reads it back. Each view's file
 * name is built from its id. An update sets one property, found by reflection from an enum value,
 * and then rewrites the whole file. Loading either creates a new object or copies the file's
 * values into the caller's existing object.
 */
using System;
using System.IO;
using System.Reflection;
using Torrimex.Navsuite.DataCommon;
using SerializationUtility;

namespace DirectX.Capture
{
    public static class CaptureSettingsManager
    {
        #region Internal Methods
        /// <summary>
        /// Prefixes the view id to a fixed name, so "Cam1" gives "Cam1USBCaptureSettings.xml"
        /// inside the directory returned for DataType.nbf. A null id gives just
        /// "USBCaptureSettings.xml".
        /// </summary>
        private static string GetFilePath(string viewID)
        {
            string FileName = viewID + "USBCaptureSettings.xml";
            return Path.Combine(DataDirectoryHelper.CurrentSchemaCurrentPath(DataType.nbf), FileName);
        }
        #endregion

        #region External Methods
        public static void SaveSettings(string viewID, CaptureSettings set)
        {
            string path = GetFilePath(viewID);
            SerializationUtility.SerializationUtility.Obj2XmlFile(set, path);
        }

        /// <summary>
        /// Returns false if anything fails while reading or copying; the exception is swallowed.
        /// A null set is replaced by a new object holding the values read from the file.
        /// </summary>
        public static bool LoadSettings(string viewID, ref CaptureSettings set)
        {
            try
            {
                string path = GetFilePath(viewID);
                if (set == null)
                {
                    set = new CaptureSettings(SerializationUtility.SerializationUtility.XmlFile2Obj<CaptureSettings>(path));
                }
                else
                {
                    // Copying into the existing instance, rather than replacing it, lets other
                    // holders of that object see the loaded values. A failure partway leaves set
                    // partly overwritten.
                    CaptureSettings settings = SerializationUtility.SerializationUtility.XmlFile2Obj<CaptureSettings>(path);

                    settings.CopyTo(set);
                }

                if (set != null)
                {
                    return true;
                }
            }
            catch{}
            return false;
        }

        public static void UpdateSetting(string viewID, CaptureSettings set, CaptureSettingsEnum toUpdate, object updateValue)
        {
            string propertyName = toUpdate.ToString();

            Type setType = typeof(CaptureSettings);
            PropertyInfo setInfo = setType.GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

            // updateValue must already have the property's exact type. AudioChannels needs a boxed
            // short, so (short)2 works but an int 2 makes SetValue throw ArgumentException.
            // Nothing here catches it, and the file is then not saved.
            setInfo.SetValue(set, updateValue, null);
            SaveSettings(viewID, set);
        }
        #endregion
    }
}
