using Newtonsoft.Json;
using System.IO;
using System;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A static class for loading and storing generic options.
    /// </summary>
    public static class OptionsManager
    {
        /// <summary>
        /// Loads the options.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="optionsKey">The options key.</param>
        /// <returns></returns>
        public static T LoadOptions<T>(string optionsKey)
            where T : class, new()
        {
            string fileName = GetOptionsFileName(optionsKey);
            // A missing file gives default options; a file that holds invalid JSON makes
            // deserialization throw.
            if (!File.Exists(fileName))
            {
                return new T();
            }
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(fileName));
        }

        /// <summary>
        /// Stores the options.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="optionsKey">The options key.</param>
        /// <param name="options">The options.</param>
        public static void StoreOptions<T>(string optionsKey, T options)
        {
            string fileName = GetOptionsFileName(optionsKey);

            string fileDirectory = Path.GetDirectoryName(fileName);
            if (!Directory.Exists(fileDirectory))
            {
                // The folder under the user's application data may not exist on first save.
                Directory.CreateDirectory(fileDirectory);
            }

            string json = JsonConvert.SerializeObject(options);

            // Overwrites any earlier options stored under the same key.
            File.WriteAllText(fileName, json);
        }

        /// <summary>
        /// Gets the name of the options file.
        /// </summary>
        /// <param name="optionsKey">The options key.</param>
        /// <returns></returns>
        static string GetOptionsFileName(string optionsKey)
        {
            // The key becomes the file name, so two keys that differ only in invalid characters
            // end up sharing one file.
            return MakeSafeFileName(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Ixvoria", "Renbetra", "AddinOptions", optionsKey + ".json"));
        }

        /// <summary>
        /// Makes the file name portion safe.
        /// </summary>
        /// <param name="fullPath">The full path.</param>
        /// <returns></returns>
        static string MakeSafeFileName(string fullPath)
        {
            string dirName = Path.GetDirectoryName(fullPath);
            string fileName = Path.GetFileName(fullPath);
            foreach (char c in Path.GetInvalidPathChars())
            {
                dirName = dirName.Replace(c, '-');
            }
            // Invalid characters in the key turn into '-', so a key such as "a/b" is stored as
            // "a-b.json".
            foreach (char c in Path.GetInvalidFileNameChars())
            {
                fileName = fileName.Replace(c, '-');
            }

            return Path.Combine(dirName, fileName);
        }

    }
}
