using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;

namespace PathOfDranezaFixes
{
    // Draws interface texts in Caudex: SeneaL UI's fonts, Path of Valheiman's windows,
    // Runeheim UI's own fonts, or, with "All", every text of the game and of other mods,
    // legacy UI texts included. Each swapped font gets a Caudex copy built from the shipped
    // Caudex-Regular.ttf, with the original font as its fallback.
    internal static class UiFonts
    {
        private const string RuneheimGuid = "modmaker.runeheimui";

        private static readonly string[] SenealFields =
            { "Forum", "Regular", "Medium", "SemiBold", "Bold", "Italic" };
        private static readonly string[] PovFields =
            { "TitleFont", "BodyFont", "BrandFont" };
        private static readonly string[] RuneheimFields =
            { "heading", "body", "bold" };

        private static ManualLogSource _log;
        private static ConfigEntry<Mode> _mode;
        private static ConfigEntry<float> _scale;
        private static string _fontFile;
        private static Font _file;

        // the font classes of those mods, looked up when this mod starts
        private static Type _seneal;
        private static FieldInfo _senealReady;
        private static Type _kit;
        private static FieldInfo[] _runeheim;
        private static bool _runeheimChecked;
        private static readonly Dictionary<string, TMP_FontAsset> RuneheimOriginal = new Dictionary<string, TMP_FontAsset>();

        // one caudex copy per source font, kept for good: CaudexOf[source] = caudex,
        // SourceOf[caudex] = source
        private static readonly Dictionary<TMP_FontAsset, TMP_FontAsset> CaudexOf = new Dictionary<TMP_FontAsset, TMP_FontAsset>();
        private static readonly Dictionary<TMP_FontAsset, TMP_FontAsset> SourceOf = new Dictionary<TMP_FontAsset, TMP_FontAsset>();
        /// <summary>
        /// Rebuilt on every sweep: source to copy for the current mode.
        /// </summary>
        private static readonly Dictionary<TMP_FontAsset, TMP_FontAsset> Swap = new Dictionary<TMP_FontAsset, TMP_FontAsset>(); // source, caudex
        /// <summary>
        /// Rebuilt on every sweep: copies that texts may keep, so Fit does not revert them.
        /// </summary>
        private static readonly HashSet<TMP_FontAsset> Kept = new HashSet<TMP_FontAsset>();              // fonts to show as they are now
        private static readonly Dictionary<string, TMP_FontAsset> PovOriginal = new Dictionary<string, TMP_FontAsset>();

        // one copy of a text material for each font and material pair, so a material that
        // carries an effect, an outline say, does not spawn one copy more on every change
        private static readonly Dictionary<long, Material> MaterialFor = new Dictionary<long, Material>();
        private static readonly Dictionary<Material, Material> OriginalOf = new Dictionary<Material, Material>();

        /// <summary>
        /// The weak table lets destroyed texts be collected. The entry holds the factor currently
        /// applied to the text's sizes.
        /// </summary>
        private static readonly ConditionalWeakTable<TMP_Text, Sizes> Original = new ConditionalWeakTable<TMP_Text, Sizes>();
        private static readonly Dictionary<TMP_FontAsset, bool> SkipCache = new Dictionary<TMP_FontAsset, bool>();
        private static readonly Dictionary<Font, bool> LegacySkip = new Dictionary<Font, bool>();
        private static readonly ConditionalWeakTable<Text, FontBox> LegacyOriginal = new ConditionalWeakTable<Text, FontBox>();
        // fonts whose names hold one of these, icon and symbol fonts and Caudex itself, are never swapped
        private static readonly string[] SkipWords =
        {
            "caudex", "icon", "awesome", "lucide", "symbol", "emoji", "glyph", "dingbat", "wingding", "fontello", "phosphor"
        };

        private sealed class Sizes { internal float Factor = 1f; }

        private static bool _busy;
        private static bool _dirty = true;
        /// <summary>
        /// Set to -1 so the first count always differs.
        /// </summary>
        private static int _sourceCount = -1;
        private static float _next;
        private static bool _broken;

        private static bool Active { get { return _mode != null && !_broken; } }
        private static bool SenealOn { get { return _mode.Value == Mode.SeneaL || _mode.Value == Mode.SeneaLAndPathOfValheiman || _mode.Value == Mode.All; } }
        private static bool PovOn { get { return _mode.Value == Mode.PathOfValheiman || _mode.Value == Mode.SeneaLAndPathOfValheiman || _mode.Value == Mode.All; } }
        private static bool RuneheimOn { get { return _mode.Value == Mode.RuneheimUI || _mode.Value == Mode.All; } }

        internal static void Apply(Harmony harmony, ConfigFile config, ManualLogSource log, string pluginFolder)
        {
            _log = log;
            _fontFile = Path.Combine(Path.Combine(pluginFolder, "fonts"), "Caudex-Regular.ttf");
            _mode = config.Bind("Fonts", "Caudex font", Mode.All,
                "Which interface uses the Caudex font. Own = every mod keeps its own font. " +
                "SeneaL = only SeneaL UI. PathOfValheiman = only Path of Valheiman's own windows " +
                "(the ones it builds after the change; the rest after a restart). " +
                "SeneaLAndPathOfValheiman = both. All = every text: SeneaL UI, Path of Valheiman, " +
                "Runeheim UI, the game and other mods, also tooltips and windows opened later. " +
                "RuneheimUI = only the texts Runeheim UI draws in its own fonts (Cinzel and EB Garamond; " +
                "Runeheim UI uses them only when the game language is English). HP Barheim keeps its own font setting. " +
                "Applies at once.");
            _scale = config.Bind("Fonts", "Caudex text size", 1f,
                new ConfigDescription("Size of the texts this mod draws in Caudex, 1 = as the mod made them. Applies at once.",
                    new AcceptableValueRange<float>(0.6f, 1.6f)));
            // This returns before any patch is applied.
            if (!File.Exists(_fontFile))
            {
                log.LogWarning("Caudex-Regular.ttf is missing from DranezaFixes' fonts folder; the font settings do nothing.");
                return;
            }

            _seneal = AccessTools.TypeByName("SeneaLUI.Theme.Fonts");
            _senealReady = _seneal == null ? null : AccessTools.Field(_seneal, "Ready");
            _kit = AccessTools.TypeByName("PassiveTree.UI.UiKit");

            // Setting changes are applied by the next Tick, within about a second.
            _mode.SettingChanged += delegate { _dirty = true; };
            _scale.SettingChanged += delegate { _dirty = true; };

            harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "font"),
                prefix: new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnFont")),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "AfterFont")));
            harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "fontSize"),
                new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnSize")));
            harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "fontSharedMaterial"),
                new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnMaterial")));
            harmony.Patch(AccessTools.PropertySetter(typeof(TMP_Text), "fontMaterial"),
                new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnMaterial")));
            // texts enabled later, windows and menus built on demand included, are fitted as
            // they are enabled; OnEnable is declared on the concrete text types, not on TMP_Text
            Type[] textTypes = { typeof(TextMeshProUGUI), typeof(TextMeshPro) };
            foreach (Type tt in textTypes)
            {
                MethodInfo enable = AccessTools.DeclaredMethod(tt, "OnEnable");
                if (enable != null)
                    harmony.Patch(enable, postfix: new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnEnabled")));
            }

            // legacy UnityEngine.UI.Text is a different component and gets its own patches
            try
            {
                // Legacy patches sit in their own try, so a failure there leaves the TMP patches
                // in place.
                MethodInfo enable = AccessTools.DeclaredMethod(typeof(Text), "OnEnable");
                if (enable != null)
                    harmony.Patch(enable, postfix: new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnLegacyEnabled")));
                harmony.Patch(AccessTools.PropertySetter(typeof(Text), "font"),
                    new HarmonyMethod(AccessTools.Method(typeof(UiFonts), "OnLegacyFont")));
            }
            catch (Exception e)
            {
                log.LogWarning("Caudex font: legacy UI texts are left as they are: " + e.Message);
            }

            log.LogInfo("Caudex font follows [Fonts] Caudex font = " + _mode.Value + ", size " + _scale.Value + ".");
        }

        private static TMP_FontAsset Caudex(TMP_FontAsset source)
        {
            TMP_FontAsset made;
            // Copies are made once per source and kept for the whole session, so changing the
            // sampling below only affects fonts copied afterwards.
            if (CaudexOf.TryGetValue(source, out made)) return made;

            // sampled at 90 points with a padding of 9 into a dynamic 1024 x 1024 atlas
            made = TMP_FontAsset.CreateFontAsset(CaudexFile(), 90, 9, GlyphRenderMode.SDFAA,
                1024, 1024, AtlasPopulationMode.Dynamic, true);
            // A copy that fails to build turns every patch and sweep off through Active.
            if (made == null)
            {
                _broken = true;
                _log.LogWarning("Caudex could not be loaded from " + _fontFile + "; the font settings do nothing.");
                return null;
            }
            bool runeheim = IsRuneheim(source);
            made.name = (runeheim ? "rhui_" : string.Empty) + "Caudex (DranezaFixes, " + source.name + ")";
            // The hide flags and DontDestroyOnLoad keep the copy alive through scene loads and
            // unused-asset unloading, since CaudexOf keeps handing it out.
            made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            if (made.material != null && source.material != null && source.material.shader != null)
            {
                // The copy uses the source's shader, so the same effect keywords and properties
                // exist on both.
                made.material.shader = source.material.shader;
                made.material.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            if (runeheim)
            {
                // the copy of a Runeheim UI font keeps the "rhui_" prefix above and is given
                // the source's line height and drop shadow
                try { FitLines(made, source); CopyUnderlay(source.material, made.material); }
                catch (Exception e) { _log.LogWarning("Caudex font: could not match " + source.name + "'s line height or shadow: " + e.Message); }
            }
            // The source comes first, so glyphs Caudex lacks are drawn in the original font,
            // followed by the source's own fallbacks.
            List<TMP_FontAsset> fallback = new List<TMP_FontAsset> { source };
            if (source.fallbackFontAssetTable != null) fallback.AddRange(source.fallbackFontAssetTable);
            made.fallbackFontAssetTable = fallback;
            UnityEngine.Object.DontDestroyOnLoad(made);
            CaudexOf[source] = made;
            SourceOf[made] = source;
            return made;
        }

        private static bool IsRuneheim(TMP_FontAsset font)
        {
            return font != null && font.name != null && font.name.StartsWith("rhui_", StringComparison.Ordinal);
        }

        // where the copy's line is taller per point than the source's, its ascent, descent and
        // line height are scaled down to the source's
        private static void FitLines(TMP_FontAsset copy, TMP_FontAsset source)
        {
            FaceInfo a = source.faceInfo;
            FaceInfo b = copy.faceInfo;
            if (a.pointSize <= 0 || b.pointSize <= 0) return;
            // This is line height per point. For example, a source with ascent 80 and descent -20
            // at 100 pt gives 1.0. A copy with ascent 100 and descent -30 at 90 pt gives 1.444, so
            // ratio = 0.692.
            float sourceLine = (a.ascentLine - a.descentLine) / a.pointSize;
            float copyLine = (b.ascentLine - b.descentLine) / b.pointSize;
            // This only shrinks the copy's lines; a copy shorter than its source keeps its own
            // metrics.
            if (sourceLine <= 0f || copyLine <= 0f || sourceLine >= copyLine) return;
            float ratio = sourceLine / copyLine;
            b.ascentLine *= ratio;
            b.descentLine *= ratio;
            b.lineHeight *= ratio;
            copy.faceInfo = b;
        }

        // carries the source material's underlay, its drop shadow, over to the copy's material
        private static void CopyUnderlay(Material from, Material to)
        {
            if (from == null || to == null || !from.IsKeywordEnabled("UNDERLAY_ON")) return;
            to.EnableKeyword("UNDERLAY_ON");
            int color = ShaderUtilities.ID_UnderlayColor;
            if (from.HasProperty(color) && to.HasProperty(color)) to.SetColor(color, from.GetColor(color));
            Copy(from, to, ShaderUtilities.ID_UnderlayOffsetX);
            Copy(from, to, ShaderUtilities.ID_UnderlayOffsetY);
            Copy(from, to, ShaderUtilities.ID_UnderlayDilate);
            Copy(from, to, ShaderUtilities.ID_UnderlaySoftness);
        }

        private static Font CaudexFile()
        {
            if (_file == null)
            {
                _file = new Font(_fontFile);
                _file.name = "Caudex-Regular";
                _file.hideFlags = HideFlags.DontUnloadUnusedAsset;
                UnityEngine.Object.DontDestroyOnLoad(_file);
            }
            return _file;
        }

        private static bool SkipName(string name)
        {
            // A null name counts as empty, and matching ignores case.
            name = (name ?? string.Empty).ToLowerInvariant();
            foreach (string word in SkipWords)
                if (name.IndexOf(word, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static bool Skipped(TMP_FontAsset font)
        {
            bool skip;
            // The result is cached per font and never cleared.
            if (SkipCache.TryGetValue(font, out skip)) return skip;
            string family = string.Empty;
            // Reading faceInfo can throw. In that case only the asset name is matched.
            try { family = font.faceInfo.familyName; }
            catch (Exception) { }
            skip = SkipName(font.name + " " + family);
            SkipCache[font] = skip;
            return skip;
        }

        private static TMP_FontAsset Target(TMP_FontAsset font)
        {
            TMP_FontAsset swapped;
            if (Swap.TryGetValue(font, out swapped)) return swapped;
            // Outside All, only the Swap entries built in Rebuild apply, so unrelated texts keep
            // their fonts.
            if (_mode.Value != Mode.All) return null;          // the other choices only paint their own windows
            // Copies are never copied again. SkipWords also holds "caudex", which covers the same
            // case by name.
            if (SourceOf.ContainsKey(font) || Skipped(font)) return null;
            swapped = Caudex(font);
            if (swapped != null)
            {
                Swap[font] = swapped;
                Kept.Add(swapped);
            }
            return swapped;
        }

        private static List<TMP_FontAsset> Read(Type type, string[] names)
        {
            List<TMP_FontAsset> list = new List<TMP_FontAsset>();
            if (type == null) return list;
            foreach (string name in names)
            {
                FieldInfo field = AccessTools.Field(type, name);
                TMP_FontAsset font = field == null ? null : field.GetValue(null) as TMP_FontAsset;
                // Copies and duplicates are left out, so each source appears once.
                if (font != null && !SourceOf.ContainsKey(font) && !list.Contains(font)) list.Add(font);
            }
            return list;
        }

        // Path of Valheiman's remembered fonts and every loaded font whose name starts with
        // "Valheim-", caudex copies left out
        private static List<TMP_FontAsset> GameFonts()
        {
            List<TMP_FontAsset> list = new List<TMP_FontAsset>();
            // Originals remembered earlier stay in the list even after the fields hold copies.
            foreach (KeyValuePair<string, TMP_FontAsset> item in PovOriginal)
                if (item.Value != null && !list.Contains(item.Value)) list.Add(item.Value);
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                if (font != null && font.name.StartsWith("Valheim-", StringComparison.Ordinal) && !SourceOf.ContainsKey(font) && !list.Contains(font))
                    list.Add(font);
            return list;
        }

        internal static void Tick()
        {
            // Sweeps run at most once a second of unscaled time, so they also run while the game
            // is paused.
            if (!Active || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 1f;

            // Runeheim UI is looked up once, on the first tick rather than in Apply.
            if (!_runeheimChecked) { _runeheimChecked = true; FindRuneheim(); }
            if (_runeheim != null)
                for (int i = 0; i < _runeheim.Length; i++)
                {
                    TMP_FontAsset font = _runeheim[i] == null ? null : _runeheim[i].GetValue(null) as TMP_FontAsset;
                    // Once the field holds this mod's copy, the remembered original is not
                    // overwritten.
                    if (font != null && !SourceOf.ContainsKey(font)) RuneheimOriginal[RuneheimFields[i]] = font;
                }

            // With no Ready field the fonts are read at once. With Ready false the list is empty
            // and counts as 0.
            List<TMP_FontAsset> seneal = _senealReady == null || (bool)_senealReady.GetValue(null) ? Read(_seneal, SenealFields) : new List<TMP_FontAsset>();
            foreach (string name in PovFields)
            {
                FieldInfo field = _kit == null ? null : AccessTools.Field(_kit, name);
                TMP_FontAsset font = field == null ? null : field.GetValue(null) as TMP_FontAsset;
                if (font != null && !SourceOf.ContainsKey(font)) PovOriginal[name] = font;
            }

            // This is a signature of how many source fonts were found. SeneaL has at most 6 fonts
            // and fills the tens, Path of Valheiman at most 3 in the units, Runeheim UI at most 3
            // in the hundreds. For example, 6, 3 and 3 give 363. A change that leaves all three
            // counts equal only rebuilds if a setting also changed.
            int count = seneal.Count * 10 + PovOriginal.Count + RuneheimOriginal.Count * 100;
            if (!_dirty && count == _sourceCount) return;
            _dirty = false;
            _sourceCount = count;
            // _dirty and _sourceCount are already updated here, so a failed sweep is not retried
            // every second. It runs again only on the next setting or count change.
            try { Rebuild(seneal); }
            catch (Exception e) { _log.LogWarning("Caudex font: the sweep stopped after an error, new texts still follow: " + e); }
        }

        private static void FindRuneheim()
        {
            try
            {
                if (!Chainloader.PluginInfos.ContainsKey(RuneheimGuid)) return;
                Type fonts = AccessTools.TypeByName("RuneheimUI.Fonts");
                if (fonts == null) { _log.LogWarning("Caudex font: Runeheim UI is installed but its font list was not found; the RuneheimUI choice only swaps texts that already use its fonts."); return; }
                _runeheim = new FieldInfo[RuneheimFields.Length];
                for (int i = 0; i < RuneheimFields.Length; i++)
                {
                    FieldInfo field = AccessTools.Field(fonts, RuneheimFields[i]);
                    _runeheim[i] = field != null && field.IsStatic && field.FieldType == typeof(TMP_FontAsset) ? field : null;
                }
            }
            catch (Exception e)
            {
                _runeheim = null;
                _log.LogWarning("Caudex font: Runeheim UI's fonts are left as they are: " + e.Message);
            }
        }

        private static void Rebuild(List<TMP_FontAsset> seneal)
        {
            // Only the swap choices are rebuilt. CaudexOf and SourceOf survive, so copies and
            // their atlases are reused across mode changes.
            Swap.Clear();
            Kept.Clear();

            // first the caudex copies of whatever is wanted, so the rest can name them
            if (SenealOn)
                foreach (TMP_FontAsset source in seneal)
                {
                    TMP_FontAsset made = Caudex(source);
                    if (made != null) Swap[source] = made;
                }
            if (RuneheimOn)
                foreach (TMP_FontAsset source in RuneheimOriginal.Values)
                    if (source != null && !Swap.ContainsKey(source))
                    {
                        TMP_FontAsset made = Caudex(source);
                        if (made != null) Swap[source] = made;
                    }

            if (_mode.Value == Mode.All)
            {
                foreach (TMP_FontAsset font in GameFonts()) Target(font);
                // and every source a copy was already made of
                foreach (TMP_FontAsset font in new List<TMP_FontAsset>(CaudexOf.Keys))
                    if (font != null) Target(font);
            }

            // Path of Valheiman's fonts set to their copy, or back to the original
            foreach (KeyValuePair<string, TMP_FontAsset> item in PovOriginal)
            {
                FieldInfo field = _kit == null ? null : AccessTools.Field(_kit, item.Key);
                if (field == null || item.Value == null) continue;
                TMP_FontAsset value = item.Value;
                if (PovOn)
                {
                    TMP_FontAsset made = Caudex(item.Value);
                    // Path of Valheiman copies go only into Kept, not Swap. Texts on its original
                    // fonts are left alone, and texts already on a copy are not reverted.
                    if (made != null) { value = made; Kept.Add(made); }
                }
                // With PovOn off this writes the remembered original back.
                field.SetValue(null, value);
            }

            // Runeheim UI's three own fonts set to Caudex, or back to their remembered original
            if (_runeheim != null)
                for (int i = 0; i < _runeheim.Length; i++)
                {
                    if (_runeheim[i] == null) continue;
                    TMP_FontAsset original;
                    // A field with no remembered original is left as it is.
                    if (!RuneheimOriginal.TryGetValue(RuneheimFields[i], out original) || original == null) continue;
                    TMP_FontAsset value = original;
                    TMP_FontAsset swapped;
                    if (RuneheimOn && Swap.TryGetValue(original, out swapped) && swapped != null) value = swapped;
                    try { _runeheim[i].SetValue(null, value); }
                    catch (Exception e) { _log.LogWarning("Caudex font: could not set Runeheim UI's " + RuneheimFields[i] + " font: " + e.Message); }
                }

            // Any text on a font that is the target of a swap is kept on it.
            foreach (TMP_FontAsset font in Swap.Values) Kept.Add(font);

            int texts = 0, legacy = 0, errors = 0;
            foreach (TMP_Text instance in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                try
                {
                    // only texts in a loaded scene, not prefabs or assets
                    if (instance == null) continue;
                    GameObject go = instance.gameObject;
                    // FindObjectsOfTypeAll also returns prefabs and assets, which have no valid
                    // scene.
                    if (go == null || !go.scene.IsValid()) continue;
                    if (Fit(instance)) texts++;
                }
                catch (Exception) { errors++; }
            }

            // legacy UI texts: swapped in All mode, and given back their remembered font
            // once the Caudex file has been loaded
            if (_mode.Value == Mode.All || _file != null)
                foreach (Text instance in Resources.FindObjectsOfTypeAll<Text>())
                {
                    try
                    {
                        if (instance == null) continue;
                        GameObject go = instance.gameObject;
                        if (go == null || !go.scene.IsValid()) continue;
                        if (FitLegacy(instance)) legacy++;
                    }
                    catch (Exception) { errors++; }
                }

            _log.LogInfo("Caudex font: " + _mode.Value + ", size " + _scale.Value + ", " + texts + " texts and " + legacy + " legacy texts changed, "
                + Swap.Count + " fonts swapped" + (_runeheim == null ? string.Empty : RuneheimOn ? ", Runeheim UI in Caudex" : ", Runeheim UI in its own fonts") + (errors > 0 ? ", " + errors + " texts skipped after an error" : string.Empty) + ".");
        }

        private static bool Fit(TMP_Text text)
        {
            TMP_FontAsset font = text.font;
            if (font == null) return false;

            TMP_FontAsset made = Target(font);
            if (made != null)
            {
                // The material is read before the font is set because the font setter can replace
                // it.
                Material before = text.fontSharedMaterial;
                Set(text, made);
                Keep(text, font, before);
                Grow(text);
                return true;
            }

            TMP_FontAsset source;
            if (SourceOf.TryGetValue(font, out source))
            {
                // A copy missing from Kept is not wanted in the current mode.
                if (!Kept.Contains(font))
                {
                    // a caudex copy no longer wanted: back to its source, the material it had
                    // before and the size the game gave
                    Material before = text.fontSharedMaterial;
                    Set(text, source);
                    Material original;
                    // A material is only restored when it is one this mod fitted. A material set
                    // by the game meanwhile is kept.
                    if (before != null && OriginalOf.TryGetValue(before, out original) && original != null && text.fontSharedMaterial != original)
                        SetMaterial(text, original);
                    Shrink(text);
                    return true;
                }
                // a wanted caudex copy: its material fitted to the copy's atlas and its size applied
                bool changed = false;
                Material now = text.fontSharedMaterial;
                if (now != null)
                {
                    Material drawn = Matching(font, now);
                    // This assignment goes through OnMaterial, and Matching maps a fitted material
                    // to itself, so it stays put.
                    if (drawn != now) { text.fontSharedMaterial = drawn; changed = true; }
                }
                if (Grow(text)) changed = true;
                return changed;
            }

            return false;
        }

        // sets the font without this mod's own patches reacting to it
        private static void Set(TMP_Text text, TMP_FontAsset font)
        {
            // _busy is one static flag, so nested setter calls made here are ignored by all the
            // prefixes.
            _busy = true;
            try { text.font = font; } finally { _busy = false; }
        }

        private static void SetMaterial(TMP_Text text, Material material)
        {
            _busy = true;
            try { text.fontSharedMaterial = material; } finally { _busy = false; }
        }

        // a text that drew with the source's atlas keeps its material, fitted to the copy's atlas
        private static void Keep(TMP_Text text, TMP_FontAsset source, Material before)
        {
            // Only a material drawing with the source's atlas is carried over. A custom material
            // on some other atlas is left as it is.
            if (before == null || !Uses(source, before)) return;
            TMP_FontAsset now = text.font;
            if (now == null || !SourceOf.ContainsKey(now)) return;
            Material drawn = Matching(now, before);
            if (drawn != text.fontSharedMaterial) SetMaterial(text, drawn);
        }

        private static bool Uses(TMP_FontAsset font, Material material)
        {
            int id = ShaderUtilities.ID_MainTex;
            if (font == null || material == null || !material.HasProperty(id)) return false;
            Texture now = material.GetTexture(id);
            if (now == null) return false;
            if (now == font.atlasTexture) return true;
            Texture2D[] atlases = font.atlasTextures;
            if (atlases != null) foreach (Texture2D atlas in atlases)
                if (atlas != null && now == atlas) return true;
            return false;
        }

        private static bool Grow(TMP_Text text)
        {
            return Rescale(text, _scale.Value);
        }

        private static bool Shrink(TMP_Text text)
        {
            Sizes remembered;
            if (!Original.TryGetValue(text, out remembered)) return false;
            bool changed = Rescale(text, 1f);
            // Removing the entry means the next Grow starts again from factor 1 with the game's
            // own size.
            Original.Remove(text);
            return changed;
        }

        // scales a text from the factor it was last given to the target; the factor is kept
        // per text in a weak table, and a text never scaled is only remembered once a factor
        // other than 1 is asked for
        private static bool Rescale(TMP_Text text, float target)
        {
            Sizes remembered;
            if (!Original.TryGetValue(text, out remembered))
            {
                // With nothing remembered and a target of 1 there is nothing to undo. A text with
                // no size is never recorded.
                if (Mathf.Approximately(target, 1f) || text.fontSize <= 0f) return false;
                remembered = new Sizes();
                Original.Add(text, remembered);
            }
            // A factor of 0 or below is never divided by. Once the factor already equals the
            // target, repeated sweeps leave the size alone.
            if (Mathf.Approximately(remembered.Factor, target) || remembered.Factor <= 0f) return false;
            // For example, going from factor 1.2 to 0.8 gives a ratio of 0.667, so size 24 becomes
            // 16.
            float ratio = target / remembered.Factor;
            _busy = true;
            try
            {
                // the auto-size bounds move with the size
                if (text.fontSize > 0f) text.fontSize *= ratio;
                if (text.fontSizeMin > 0f) text.fontSizeMin *= ratio;
                if (text.fontSizeMax > 0f) text.fontSizeMax *= ratio;
            }
            finally { _busy = false; }
            remembered.Factor = target;
            return true;
        }

        private static void OnFont(TMP_Text __instance, ref TMP_FontAsset value, out Material __state)
        {
            __state = null;
            if (_busy || value == null || !Active || __instance == null) return;
            try
            {
                TMP_FontAsset made = Target(value);
                if (made != null)
                {
                    Material before = __instance.fontSharedMaterial;
                    // The prefix hands the old material to AfterFont through __state, because the
                    // setter replaces it before the postfix runs.
                    if (before != null && Uses(value, before)) __state = before;
                    value = made;
                    Grow(__instance);
                }
                else if (Kept.Contains(value)) Grow(__instance);
                else if (!SourceOf.ContainsKey(value)) Shrink(__instance);
            }
            catch (Exception) { }
        }

        // after the font is set, a material the text drew with on the source is fitted to the
        // copy's atlas and set again
        private static void AfterFont(TMP_Text __instance, Material __state)
        {
            if (__state == null || __instance == null) return;
            try
            {
                TMP_FontAsset now = __instance.font;
                if (now == null || !SourceOf.ContainsKey(now)) return;
                Material drawn = Matching(now, __state);
                if (drawn != __instance.fontSharedMaterial) SetMaterial(__instance, drawn);
            }
            catch (Exception) { }
        }

        // a size set on a text drawn with a caudex copy is multiplied by the factor it was given
        private static void OnSize(TMP_Text __instance, ref float value)
        {
            // With no copy made yet, no text can be drawn with one.
            if (_busy || !Active || __instance == null || SourceOf.Count == 0) return;
            TMP_FontAsset font = __instance.font;
            Sizes remembered;
            if (font == null || !SourceOf.ContainsKey(font) || !Original.TryGetValue(__instance, out remembered)) return;
            // The stored size is the game's size times the current factor. For example, 20 with
            // factor 1.2 stores 24, and a later Rescale to 1 divides by 1.2 and gives 20 back.
            if (!Mathf.Approximately(remembered.Factor, 1f)) value = value * remembered.Factor;
        }

        // a material set on a text drawn with a caudex copy is fitted to the copy's atlas; one
        // of this mod's fitted materials set on any other text goes back to its original
        private static void OnMaterial(TMP_Text __instance, ref Material value)
        {
            if (_busy || value == null || __instance == null || SourceOf.Count == 0) return;
            try
            {
                TMP_FontAsset font = __instance.font;
                if (font != null && SourceOf.ContainsKey(font)) value = Matching(font, value);
                else
                {
                    Material original;
                    if (OriginalOf.TryGetValue(value, out original)) value = original;
                }
            }
            catch (Exception) { }
        }

        // a copy of the given material that draws with the font's atlas instead of its own; the
        // material's own effect, an outline say, is kept; a fitted material is first traced back
        // to its original
        private static Material Matching(TMP_FontAsset font, Material material)
        {
            int id = ShaderUtilities.ID_MainTex;
            if (font.atlasTexture == null || !material.HasProperty(id)) return material;
            Material source;
            // A fitted material is traced back first, so a copy is never made of a copy and the
            // cache key stays on the original.
            if (OriginalOf.TryGetValue(material, out source)) material = source;
            Texture now = material.GetTexture(id);
            // A material that already samples this font's atlas needs no copy.
            if (now == font.atlasTexture) return material;
            Texture2D[] atlases = font.atlasTextures;
            if (atlases != null) foreach (Texture2D atlas in atlases)
                if (atlas != null && now == atlas) return material;

            // The material id fills the high 32 bits and the font id the low 32. The uint cast
            // keeps a negative font id from sign-extending over the material half. For example,
            // material 5 and font -3 give 0x00000005_FFFFFFFD.
            long key = ((long)material.GetInstanceID() << 32) ^ (uint)font.GetInstanceID();
            Material made;
            if (MaterialFor.TryGetValue(key, out made) && made != null) return made;

            made = new Material(material);
            made.name = material.name + " (Caudex)";
            made.hideFlags = HideFlags.DontUnloadUnusedAsset;
            made.SetTexture(id, font.atlasTexture);
            // the glyph scale, texture size and weights belong to the font's own material
            Material ours = font.material;
            if (ours != null)
            {
                Copy(ours, made, ShaderUtilities.ID_GradientScale);
                Copy(ours, made, ShaderUtilities.ID_TextureWidth);
                Copy(ours, made, ShaderUtilities.ID_TextureHeight);
                Copy(ours, made, ShaderUtilities.ID_WeightNormal);
                Copy(ours, made, ShaderUtilities.ID_WeightBold);
            }
            // The shader ratios are recomputed because the gradient scale and weights just
            // changed.
            ShaderUtilities.UpdateShaderRatios(made);
            MaterialFor[key] = made;
            OriginalOf[made] = material;
            return made;
        }

        private static void Copy(Material from, Material to, int id)
        {
            if (from.HasProperty(id) && to.HasProperty(id)) to.SetFloat(id, from.GetFloat(id));
        }

        // runs after OnEnable, so a text enabled later, a window or menu made on demand
        // included, is fitted at once
        private static void OnEnabled(TMP_Text __instance)
        {
            // && binds tighter than ||, so this also returns when no copy exists yet and the mode
            // is not All.
            if (_busy || !Active || SourceOf.Count == 0 && _mode.Value != Mode.All || __instance == null) return;
            try { Fit(__instance); } catch (Exception) { }
        }

        // legacy UI Text is swapped in mode All only; icon fonts are left as they are, as for TMP
        private static bool LegacyWanted(Font font)
        {
            if (font == null || _mode.Value != Mode.All) return false;
            // The Caudex font itself is never swapped.
            if (_file != null && font == _file) return false;
            bool skip;
            if (!LegacySkip.TryGetValue(font, out skip)) { skip = SkipName(font.name); LegacySkip[font] = skip; }
            return !skip;
        }

        private static bool LegacyReady()
        {
            Font file = CaudexFile();
            // the font gets a material once characters are requested from it
            if (file.material == null) file.RequestCharactersInTexture("Aa");
            return file.material != null;
        }

        private static void Remember(Text text, Font font)
        {
            FontBox box;
            if (!LegacyOriginal.TryGetValue(text, out box)) { box = new FontBox(); LegacyOriginal.Add(text, box); }
            box.Font = font;
        }

        private static void SetLegacy(Text text, Font font)
        {
            _busy = true;
            try { text.font = font; } finally { _busy = false; }
        }

        private static bool FitLegacy(Text text)
        {
            Font font = text.font;
            if (LegacyWanted(font))
            {
                // A text that cannot be swapped yet is tried again on the next sweep or enable.
                if (!LegacyReady()) return false;
                Remember(text, font);
                SetLegacy(text, _file);
                return true;
            }
            FontBox remembered;
            // Only texts this mod swapped go back, and only outside All.
            if (font != null && _file != null && font == _file && _mode.Value != Mode.All
                && LegacyOriginal.TryGetValue(text, out remembered) && remembered.Font != null)
            {
                SetLegacy(text, remembered.Font);
                LegacyOriginal.Remove(text);
                return true;
            }
            return false;
        }

        private static void OnLegacyFont(Text __instance, ref Font value)
        {
            if (_busy || !Active || __instance == null || value == null) return;
            try
            {
                // The latest font the game sets is remembered, so switching off restores that one.
                if (LegacyWanted(value) && LegacyReady()) { Remember(__instance, value); value = _file; }
            }
            catch (Exception) { }
        }

        private static void OnLegacyEnabled(Text __instance)
        {
            // This returns unless the mode is All or the Caudex file has been loaded.
            if (_busy || !Active || __instance == null || _mode.Value != Mode.All && _file == null) return;
            try { FitLegacy(__instance); } catch (Exception) { }
        }

        private sealed class FontBox { internal Font Font; }

        // Own keeps every mod's own font; SeneaL swaps only SeneaL UI's fonts; PathOfValheiman
        // only its own fonts; SeneaLAndPathOfValheiman both; All every text the sweep finds;
        // RuneheimUI only Runeheim UI's own fonts
        internal enum Mode { Own, SeneaL, PathOfValheiman, SeneaLAndPathOfValheiman, All, RuneheimUI }
    }
}
