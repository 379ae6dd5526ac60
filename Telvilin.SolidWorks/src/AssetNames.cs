/*
 * Derives display names for an asset record. The source file name prefers sourceName and falls
 * back to name, and the label drops the extension that matches the record's kind.
 */
using System;
using System.Collections.Generic;

namespace Telvilin.SolidWorks
{
    public static class AssetNames
    {
        public static string SourceFileName(Dictionary<string, object> asset)
        {
            string sourceName = Json.Text(asset, "sourceName");
            // A null or empty sourceName falls back to the name field.
            if (!string.IsNullOrEmpty(sourceName)) return sourceName;
            return Json.Text(asset, "name");
        }

        /// <summary>File name without its known source extension.</summary>
        public static string Display(Dictionary<string, object> asset)
        {
            string fileName = Json.Text(asset, "name");
            string kind = Json.Text(asset, "kind");
            string[] suffixes = kind == "STEP"
                ? new[] { ".step", ".stp" }
                : kind == "GLB" ? new[] { ".glb" } : new string[0];
            foreach (string suffix in suffixes)
            {
                // The length check keeps a name that is only the suffix, so ".stp" stays ".stp".
                // For kind STEP, "Gear.STP" becomes "Gear".
                if (fileName.Length > suffix.Length &&
                    fileName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return fileName.Substring(0, fileName.Length - suffix.Length);
            }
            return fileName;
        }
    }
}
