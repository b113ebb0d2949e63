/*
 * Looks up translated text by code for the current language, loading a tab-separated translation
 * table once on first use. LoadIfNeeded reads the main file and then an optional override file
 * into a table keyed by language and then by code, and publishes it; Get and HasLang call it
 * first. The language comes from LangOverride when set, otherwise from the current thread's
 * culture, falling back to English when the table lacks that language.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using PokerGameServer;
using PokerGameServer.IO;

namespace PokerGame
{
    public static class Dic
    {
        /// <summary>
        /// Lock object shared by all loaders; the field is checked again inside the lock so
        /// concurrent first calls load only once.
        /// </summary>
        const string DicLocker = "DicLocker";

        /// <summary>
        /// Main language
        /// </summary>
        const string DefaultLang = "en";

        /// <summary>
        /// Key: lang code
        /// Value: <Key: dictionary code. Value: translated string>
        /// </summary>
        static volatile Dictionary<string, Dictionary<string, string>> _dictionnaries;


        private const string FilePath = "Resources/translation.txt";
        private const string FilePathOverride = "Resources/translation-override.txt";

        static string Lang
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(LangOverride))
                    return LangOverride;
                // Loads before checking the culture so the English fallback can test which
                // languages exist.
                LoadIfNeeded();

                if (_dictionnaries == null)
                    return DefaultLang;

                string lang = LangAutoDetect;
                if (!_dictionnaries.ContainsKey(lang))
                    lang = DefaultLang;

                return lang;
            }
        }

        public static string LangAutoDetect
        {
            get
            {
                // Two-letter ISO code of the thread's culture, for example "fr" under fr-FR, so
                // the result can differ between threads.
                return Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName;
            }
        }

        /// <summary>
        /// Force Lang to this
        /// </summary>
        public static string LangOverride { get; set; }

        public static bool Exist
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>
        /// When the main file is absent it returns without loading and leaves the field null, so
        /// every later call checks the file again and lookups return their codes.
        /// </summary>
        private static void LoadIfNeeded()
        {
            if (_dictionnaries != null)
                return;

            lock (DicLocker)
            {
                if (_dictionnaries != null)
                    return;

                // try to find file
                if (!File.Exists(FilePath))
                    return;

                Stopwatch chrono = new Stopwatch();
                chrono.Start();

                try
                {
                    // Language keys ignore case, so columns headed "EN" and "en" fill the same
                    // table. It is filled aside and published once whole, so no reader sees it
                    // half filled and a failed load is tried again on the next use.
                    var dictionnaries = new Dictionary<string, Dictionary<string, string>>(StringComparer.CurrentCultureIgnoreCase);
                    using (FileStream fsDic = File.Open(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (StreamReader sr = new StreamReader(fsDic, Encoding.UTF8, true))
                        ImportFile(sr, dictionnaries);

                    // Read after the main file, so its rows replace entries that have the same
                    // code.
                    if (File.Exists(FilePathOverride))
                    {
                        using (FileStream fsDic = File.Open(FilePathOverride, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (StreamReader sr = new StreamReader(fsDic, Encoding.UTF8, true))
                            ImportFile(sr, dictionnaries);
                    }

                    _dictionnaries = dictionnaries;
                }
                catch (Exception ex)
                {
                    ExceptionLog.Log("Dic.LoadIfNeeded", ex, true);
                    throw;
                }
            }
        }

        private static void ImportFile(TextReader textReader, Dictionary<string, Dictionary<string, string>> dictionnaries)
        {
            // The first row holds headers; column 0 is the code, column 1 is skipped, and each
            // column from 2 on is one language named by its header.
            CsvReader reader = new CsvReader(textReader, true, '\t') { SupportsMultiline = false };
            List<String> fields = new List<string>(reader.GetFieldHeaders());

            while (reader.ReadNextRecord())
            {
                if (reader.FieldCount < 3)
                    continue;

                string code = reader[0];
                if (String.IsNullOrWhiteSpace(code))
                    continue;

                string englishTranslation = null;
                for (int i = 2; i < reader.FieldCount && i < fields.Count; i++)
                {
                    string value = reader[i];
                    string field = fields[i];

                    if (String.IsNullOrWhiteSpace(field))
                        continue;

                    // A blank cell takes the English value of the same row, but only from an
                    // English column to its left; with headers code, note, en, fr, the row HELLO,
                    // x, Hello, blank gives fr the value Hello.
                    if (field.Equals(DefaultLang, StringComparison.CurrentCultureIgnoreCase))
                        englishTranslation = value;
                    else if (String.IsNullOrWhiteSpace(value))
                        value = englishTranslation;

                    Dictionary<string, string> translations;
                    if (!dictionnaries.TryGetValue(field, out translations))
                    {
                        translations = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
                        dictionnaries.Add(field, translations);
                    }

                    // A repeated code, within a file or across the override, keeps the last value
                    // read.
                    if (!translations.ContainsKey(code))
                        translations.Add(code, value);
                    else
                        translations[code] = value;
                }
            }
        }

        public static string Get(string code)
        {
            LoadIfNeeded();
            // Without a loaded table, or when LangOverride names a language the table lacks, the
            // code itself is returned.
            if (_dictionnaries == null || !_dictionnaries.ContainsKey(Lang))
                return code;
            string translation;
            if (!_dictionnaries[Lang].TryGetValue(code, out translation))
                translation = String.Format("*** NOT FOUND {0} ***", code);
            return translation;
        }

        public static bool HasLang(string lang)
        {
            LoadIfNeeded();
            return _dictionnaries != null && _dictionnaries.ContainsKey(lang);
        }
    }
}
