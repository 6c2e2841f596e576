using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TabsTeamfightTactics.Next
{
    public static class UiText
    {
        private static readonly FieldInfo localeField = AccessTools.Field(typeof(Localizer), "m_locale");
        /// <summary>
        /// The order is the column index into each LocalizedTextCatalog entry. Index 0 is the
        /// fallback when the locale cannot be read.
        /// </summary>
        private static readonly string[] keys = {"LANG_EN_US", "LANG_FR", "LANG_IT", "LANG_DE", "LANG_ES", "LANG_PT_BR", "LANG_RU", "LANG_JA"};
        private static string language;
        private static int revision;
        private static TextTranslator translator;
        private static bool nativeTablesReady;
        private static float nextNativeRetry;

        /// <summary>
        /// Reading either property can trigger a rebuild.
        /// </summary>
        public static string LanguageKey { get { Refresh(); return language; } }
        public static int Revision { get { Refresh(); return revision; } }

        public static void Refresh()
        {
            string current;
            try { current = localeField?.GetValue(null)?.ToString() ?? keys[0]; }
            catch { current = keys[0]; }
            // Rebuilds on a language change. If the native tables were not ready, it retries at
            // most once per unscaled second, unaffected by pause or time scale.
            if (current == language && (nativeTablesReady || Time.unscaledTime < nextNativeRetry)) return;
            // Revision rises on every rebuild, so callers can tell a cached translation is stale.
            language = current; revision++;
            nextNativeRetry = Time.unscaledTime + 1f;
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            int index = Array.IndexOf(keys, current);
            // A locale not in the list gets an empty map and counts as ready, so text passes
            // through unchanged and no retry happens.
            nativeTablesReady = index < 0;
            if (index >= 0)
            {
                // Start with this project's database texts. Then add any native
                // shared phrase from the local languagepack globally. The
                // database map remains last and wins, so character names such as
                // "Yong" are not overwritten. The tables may lazily populate,
                // so refreshes retry until a Chinese entry is observed.
                foreach (KeyValuePair<string, string[]> pair in LocalizedTextCatalog.Entries)
                {
                    // Catalog rows may be shorter than the language list; missing or empty cells
                    // are skipped.
                    if (pair.Value != null && index < pair.Value.Length && !string.IsNullOrEmpty(pair.Value[index]))
                        values[pair.Key] = pair.Value[index];
                }
                try
                {
                    var source = Localizer.GetLanguage(Localizer.Language.LANG_ZH_CN);
                    // Enum.Parse throws for a name the enum lacks. That is caught below with
                    // readiness still false, so it is retried.
                    var destination = Localizer.GetLanguage((Localizer.Language)Enum.Parse(typeof(Localizer.Language), current));
                    // GetLanguage can lazily allocate empty tables; never
                    // permanently discard the global catalogue in that race.
                    nativeTablesReady = source.Count > 0 && destination.Count > 0;
                    foreach (KeyValuePair<string, string> pair in source)
                    {
                        // Do not borrow native short/gender words. A project override like
                        // 物品 = Item would otherwise make Manual, icon names, hardware
                        // names and shop tooltips translate inconsistently.
                        if (string.IsNullOrEmpty(pair.Value) || pair.Value.Length < 2 || values.ContainsKey(pair.Value)) continue;
                        bool containsChinese = false;
                        // The range U+3400 to U+9FFF covers CJK Extension A and the unified
                        // ideographs.
                        foreach (char c in pair.Value) if (c >= 0x3400 && c <= 0x9FFF) { containsChinese = true; break; }
                        if (!containsChinese || !destination.TryGetValue(pair.Key, out string translated) || string.IsNullOrEmpty(translated)) continue;
                        values[pair.Value] = translated;
                    }
                }
                catch (Exception ex) { MainPlugin.Log?.LogDebug("Native translation table pending: " + ex.Message); }
            }
            translator = new TextTranslator(values);
            GameDatabase.RefreshLocalizedNames();
        }

        public static string Text(string text)
        {
            Refresh();
            return translator != null ? translator.Translate(text) : text ?? "";
        }
    }
}
