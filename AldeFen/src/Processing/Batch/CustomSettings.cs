/*
 * A mutable value type that groups an XmpSettings object with a display name, two file names, an
 * integer processing method and a SettingsType kind, each exposed through a plain get/set
 * property.
 */
using AldeFen.Processing.Settings;
using System;

namespace AldeFen.Processing.Batch
{
    /// <summary>
    /// As a struct, every assignment copies all six fields, so setting a property on a copy leaves
    /// the original unchanged.
    /// </summary>
    public struct CustomSettings
    {
        private XmpSettings settings;
        private string displayName;
        private string customSettingsFileName;
        private string fileName;
        private int processingMethod;
        private SettingsType type;

        public XmpSettings Settings
        {
            get { return settings; }
            set { settings = value; }
        }

        public string Name
        {
            get { return displayName; }
            set { displayName = value; }
        }

        public string CustomSettingsFileName
        {
            get { return customSettingsFileName; }
            set { customSettingsFileName = value; }
        }

        public string FileName
        {
            get { return fileName; }
            set { fileName = value; }
        }

        public int ProcessingMethod
        {
            get { return processingMethod; }
            set { processingMethod = value; }
        }

        public SettingsType Type
        {
            get { return type; }
            set { type = value; }
        }

        /// <summary>
        /// Anything that formats this value as text shows the display name, which is null for a
        /// default value.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// BuiltInPreset is the first member and so is zero, which makes it the Type of a default
        /// value.
        /// </summary>
        public enum SettingsType
        {
            BuiltInPreset,
            CustomPreset,
            CustomSettings,
        }
    }
}
