/*
 * Static helpers for the plugin code: reading big-endian header fields to get the plugin id out of
 * saved bank or preset data, splitting a plugin path from the shell id written after '>',
 * enumerating VST 3 classes, and naming preset models for display. PluginHost's constructor and
 * class enumeration both read the VST 3 switch here, so it must be set before either runs.
 */
using System;
using System.IO;
using static Obvolio.Translation;

namespace Obvolio.Core
{
    public static class PluginUtils
    {
        /// <summary>
        /// Header tags, each compared against a 32-bit value read big-endian from the data.
        /// </summary>
        public const uint ChunkMagic = 0x43636E4B; // 'CcnK'
        public const uint PresetMagic = 0x4678436B; // 'FxCk'
        public const uint BankMagic = 0x4678426B; // 'FxBk'
        public const uint ChunkPresetMagic = 0x46504368; // 'FPCh'
        public const uint ChunkBankMagic = 0x46424368; // 'FBCh'
        public const uint ObvolioBankMagic = 0x46424361; // 'FBCa'

        /// <summary>
        /// Reads four bytes, most significant first: bytes 0x12 0x34 0x56 0x78 give 0x12345678.
        /// offset + 3 must lie within data.
        /// </summary>
        public static uint ExtractBigEndian32(byte[] data, int offset)
        {
            return (uint)data[offset] << 24
                | ((uint)data[offset + 1] << 16)
                | ((uint)data[offset + 2] << 8)
                | data[offset + 3];
        }

        /// <summary>
        /// Returns 0 for null. Otherwise offset 0 must hold ChunkMagic and offset 8 one of the five
        /// bank or preset tags, or InvalidDataException is thrown; the id is then the big-endian
        /// value at offset 16. Data shorter than 20 bytes throws from the array index.
        /// </summary>
        public static uint ExtractPluginID(byte[] pluginData)
        {
            if (pluginData == null)
                return 0;

            if (ExtractBigEndian32(pluginData, 0) != ChunkMagic)
            {
                throw new InvalidDataException(
                    T("Not a valid bank or preset (invalid chunk magic).")
                );
            }
            var presetMagic = ExtractBigEndian32(pluginData, 8);
            if (presetMagic != PresetMagic && presetMagic != BankMagic && presetMagic != ChunkPresetMagic && presetMagic != ChunkBankMagic && presetMagic != ObvolioBankMagic)
            {
                throw new InvalidDataException(
                    T("Not a valid bank or preset (invalid preset/bank magic).")
                );
            }

            return ExtractBigEndian32(pluginData, 16);

        }


        public static bool EnableVst3Support = true;

        public static string DefaultVst2PluginPath
        {
            get
            {
                return Interop.GetDefaultVst2PluginPath();
            }
        }

        public static string DefaultVst3PluginPath
        {
            get
            {
                return Interop.GetDefaultVst3PluginPath();
            }
        }

        /// <summary>
        /// Cuts at the first '&gt;': "a.vst3&gt;x" gives "a.vst3". A string without '&gt;' is
        /// returned unchanged, and null stays null.
        /// </summary>
        public static string StripShellId(string str)
        {
            if (str == null)
                return null;

            int p = str.IndexOf('>');
            if (p >= 0)
                return str.Substring(0, p);
            else
                return str;
        }

        /// <summary>
        /// Returns what follows the first '&gt;', such as "x" for "a.vst3&gt;x", or null when there
        /// is no '&gt;'. str must not be null.
        /// </summary>
        public static string ExtractShellId(string str)
        {
            int p = str.IndexOf('>');
            if (p >= 0)
                return str.Substring(p + 1);
            else
                return null;
        }

        /// <summary>
        /// Does nothing when VST 3 support is off. A nonzero native code throws with its error
        /// text; the callback receives each class found.
        /// </summary>
        public static void EnumerateVst3PluginClasses(string filename, ActionVst3Info callback)
        {
            if (!EnableVst3Support)
                return;

            int errCode = Interop.Vst3Plugin_enumerateClasses(filename, callback);
            if (errCode != 0)
            {
                throw new InvalidOperationException(
                    string.Format(T("Failed to load VST 3 module - {0}"), Interop.GetErrorString(errCode))
                );
            }
        }

        public static string PresetModelDisplayName(PresetModel model)
        {
            switch (model)
            {
                case PresetModel.Native:
                    return T("Use Plugin's Programs");
                case PresetModel.PluginSnapshots:
                    return T("Entire Plugin Snapshots");
                case PresetModel.ParameterSnapshots:
                    return T("Parameter Sets");
                default:
                    // Any unlisted model gets an untranslated "N/A".
                    return "N/A";
            }
        }
    }
}
