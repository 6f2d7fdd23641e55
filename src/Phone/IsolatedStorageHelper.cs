/*
 * Wraps the application's isolated storage. Key/value settings go through ApplicationSettings, and
 * files and directories through the user store. Each method fetches the store itself, so no state
 * is held between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;

namespace Doubaner.Phone
{
    public class IsolatedStorageHelper
    {
        private IsolatedStorageSettings Settings
        {
            get
            {
                try
                {
                    return IsolatedStorageSettings.ApplicationSettings;
                }
                catch
                {
                    return IsolatedStorageSettings.ApplicationSettings;
                }
            }
        }

        public void SetSetting(String key, object value)
        {
            // Save runs after every set, so each value is written to storage immediately rather
            // than at app exit.
            Settings[key] = value;
            Settings.Save();
        }

        public object GetSetting(string key)
        {
            object value = null;
            // A missing key returns null, which callers cannot tell apart from a stored null.
            if (Settings.Contains(key))
            {
                value = Settings[key];
            }
            return value;
        }

        public void CreateFileWithContent(string fileName, string content, bool overwrite)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
        
            // An existing file is left unchanged unless overwrite is true.
            if (!isolatedStorageFile.FileExists(fileName) || overwrite)
            {
                // FileMode.Create truncates any existing file, so the old content is replaced
                // rather than appended to.
                using (StreamWriter writeFile = new StreamWriter(new IsolatedStorageFileStream(fileName, FileMode.Create, FileAccess.Write, isolatedStorageFile)))
                {
                    writeFile.Write(content);
                    writeFile.Close();
                }
            }
        }

        public bool FileExists(string fileName)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            return isolatedStorageFile.FileExists(fileName);
        }

        public void DeleteFile(string fileName)
        {
            if (FileExists(fileName))
            {
                IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
                isolatedStorageFile.DeleteFile(fileName);
            }
        }

        /// <summary>
        /// This removes the application's whole user store, with every file and directory in it.
        /// </summary>
        public void Remove()
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            isolatedStorageFile.Remove();
        }

        public void CreateDirectory(string directoryName)
        {
            try
            {
                IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
                // Null or empty names are ignored. Any exception is swallowed, so a failed create
                // gives no sign to the caller.
                if (!String.IsNullOrEmpty(directoryName) && !isolatedStorageFile.DirectoryExists(directoryName))
                {
                    isolatedStorageFile.CreateDirectory(directoryName);
                }
            }
            catch (Exception)
            {
            }
        }

        public bool DirectoryExists(string directoryName)
        {
            IsolatedStorageFile isolatedStorageFile = IsolatedStorageFile.GetUserStoreForApplication();
            return isolatedStorageFile.DirectoryExists(directoryName);
        }
    }
}
