/*
 * Keeps the Preset row and the thirteen tuning options in step with each other. Attach stores the
 * mod data and subscribes to value changes on each named option. ApplyStyle writes one preset's
 * values into those options, and SyncPreset works back from the current values to the first preset
 * that matches all of them, or to Custom. The shared applying flag keeps these two directions from
 * triggering each other while either one is writing options.
 */
using System;
using System.Collections.Generic;
using ThunderRoad;

namespace DeathCore
{
    internal static class StylePresets
    {
        internal const string Custom = "Custom";
        internal const string Fun = "Fun";
        internal const string Normal = "Normal";
        internal const string Realistic = "Realistic";
        internal const string Brutal = "Brutal";
        const string PresetOption = "Preset";

        static ModManager.ModData modData;
        /// <summary>
        /// True while this class is itself changing options, so the change handlers and a
        /// re-entered ApplyStyle return at once instead of looping.
        /// </summary>
        static bool applying;
        static bool subscribed;

        /// <summary>
        /// These must be the exact display names of the mod options, and their order gives the
        /// column order of every row in presetValues.
        /// </summary>
        static readonly string[] optionNames = new string[]
        {
            "Chance", "Shortest", "Longest", "Strength", "Crawl Chance", "Seizure Chance", "Blood Lasts",
            "Bleed Out Time", "Wound Bleeding", "Knockouts", "Will To Fight", "Playing Possum", "Groggy Time",
        };

        /// <summary>
        /// The Normal row equals the field defaults in Settings, so a fresh setup matches Normal;
        /// e.g. column 2 is Shortest = 6 and column 10 is Will To Fight = 1.
        /// </summary>
        static readonly Dictionary<string, float[]> presetValues = new Dictionary<string, float[]>
        {
            { Fun, new float[] { 100f, 3f, 6f, 1.25f, 30f, 25f, 120f, 15f, 50f, 1f, 0f, 0f, 0f } },
            { Normal, new float[] { 100f, 6f, 11f, 1f, 55f, 40f, 180f, 40f, 100f, 1f, 1f, 0f, 4f } },
            { Realistic, new float[] { 100f, 10f, 25f, 1f, 60f, 40f, 300f, 60f, 100f, 2f, 2f, 25f, 8f } },
            { Brutal, new float[] { 100f, 15f, 40f, 1.5f, 80f, 60f, 600f, 90f, 150f, 2f, 3f, 60f, 10f } },
        };

        static readonly string[] presetOrder = new string[] { Fun, Normal, Realistic, Brutal };

        internal static void Attach(ModManager.ModData data)
        {
            modData = data;
            Subscribe();
        }

        internal static void Subscribe()
        {
            // Nothing happens until the options exist, and subscribed stays false in that case, so
            // a later call can still subscribe.
            if (subscribed || modData == null || modData.modOptions == null || modData.modOptions.Count == 0) return;
            subscribed = true;
            foreach (string name in optionNames)
            {
                ModOption option;
                if (modData.TryGetModOption(name, out option))
                {
                    option.ValueChanged += OnOptionChanged;
                }
            }
            // Syncing once right after subscribing makes the Preset row reflect the values already
            // loaded.
            SyncPreset();
        }

        internal static void ApplyStyle(string style)
        {
            float[] values;
            // ApplyStyle ignores unknown names such as Custom, which has no row, and ignores calls
            // made while another apply is running.
            if (applying || style == null || !presetValues.TryGetValue(style, out values)) return;
            if (modData == null) return;
            applying = true;
            try
            {
                for (int i = 0; i < optionNames.Length; i++)
                {
                    ModOption option;
                    if (modData.TryGetModOption(optionNames[i], out option))
                    {
                        int index = IndexOfValue(option, values[i]);
                        // A preset value that the option doesn't offer gives -1 and is skipped, so
                        // that option keeps its current value.
                        if (index >= 0 && index != option.currentValueIndex)
                        {
                            option.Apply(index);
                            option.RefreshUI();
                        }
                    }
                }
                ModLogger.LogDebug("style " + style);
            }
            catch (Exception e)
            {
                ModLogger.LogError("style", e);
            }
            finally
            {
                applying = false;
            }
        }

        static void OnOptionChanged(object value)
        {
            if (!applying) SyncPreset();
        }

        static void SyncPreset()
        {
            ModOption preset;
            if (modData == null || !modData.TryGetModOption(PresetOption, out preset)) return;
            string styleName = Custom;
            // Presets are checked in a fixed order and the first full match wins; if none matches,
            // the row shows Custom.
            foreach (string name in presetOrder)
            {
                if (MatchesCurrent(presetValues[name]))
                {
                    styleName = name;
                    break;
                }
            }
            int index = Array.FindIndex(preset.parameterValues ?? new ModOptionParameter[0],
                parameter => parameter != null && Equals(parameter.value, styleName));
            if (index < 0 || index == preset.currentValueIndex) return;
            // The flag is raised in case applying the Preset row leads back into ApplyStyle or
            // OnOptionChanged; either one then returns at once.
            applying = true;
            try
            {
                preset.Apply(index);
                preset.RefreshUI();
            }
            catch (Exception e)
            {
                ModLogger.LogError("style sync", e);
            }
            finally
            {
                applying = false;
            }
        }

        static bool MatchesCurrent(float[] values)
        {
            for (int i = 0; i < optionNames.Length; i++)
            {
                ModOption option;
                if (!modData.TryGetModOption(optionNames[i], out option)) return false;
                // An option that is missing or has an out-of-range current index counts as a
                // mismatch, so the row falls back to Custom.
                if (option.parameterValues == null || option.currentValueIndex < 0 || option.currentValueIndex >= option.parameterValues.Length) return false;
                if (!SameValue(option.parameterValues[option.currentValueIndex].value, values[i])) return false;
            }
            return true;
        }

        static int IndexOfValue(ModOption option, float value)
        {
            if (option.parameterValues == null) return -1;
            for (int i = 0; i < option.parameterValues.Length; i++)
            {
                if (option.parameterValues[i] != null && SameValue(option.parameterValues[i].value, value)) return i;
            }
            return -1;
        }

        static bool SameValue(object value, float target)
        {
            try
            {
                // Option values are boxed ints or floats, so both are converted and compared
                // within 0.001; a value that can't be converted never matches.
                return Math.Abs(Convert.ToSingle(value) - target) < 0.001f;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
