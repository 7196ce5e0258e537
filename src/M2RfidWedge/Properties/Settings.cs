/*
 * Keeps the wedge's per-user settings through ApplicationSettingsBase: each property reads and
 * writes the base indexer under its own name. When nothing has been saved, a read returns the
 * DefaultSettingValue string parsed to the property's type. Every caller shares the one instance
 * behind Default, so a value set on one page is what the view model and the scan code read next.
 */
using System.Configuration;

namespace M2RfidWedge.Properties
{
    /// <summary>
    /// The user's settings, kept between runs. UpgradeRequired tells a new version to copy the
    /// settings of the one before it.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from the UI thread and
        /// ScanThread are serialized on one object, which is created once when the class is first
        /// used.
        /// </summary>
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public double ScanTimeSeconds
        {
            // The indexer returns object and the cast unboxes it, so the key must match the
            // property name exactly and the stored value must be a double; the default "1" parses
            // to 1.0 second.
            get { return (double)this["ScanTimeSeconds"]; }
            set { this["ScanTimeSeconds"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int PrefixIndex
        {
            get { return (int)this["PrefixIndex"]; }
            set { this["PrefixIndex"] = value; }
        }

        /// <summary>
        /// Suffix indexes use the same 0 to 8 table as the prefix. The default 3 adds a carriage
        /// return after each tag, while prefix 0 and second suffix 0 add nothing, as
        /// DataFormatTests shows.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("3")]
        public int Suffix1Index
        {
            get { return (int)this["Suffix1Index"]; }
            set { this["Suffix1Index"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int Suffix2Index
        {
            get { return (int)this["Suffix2Index"]; }
            set { this["Suffix2Index"] = value; }
        }

        /// <summary>
        /// 1 chooses the first keypad button; ScanButton.SetScanButton accepts only 1 to 3.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("1")]
        public int ScanButton
        {
            get { return (int)this["ScanButton"]; }
            set { this["ScanButton"] = value; }
        }

        /// <summary>
        /// The model clamps power to the module's minimum and maximum, which are known only after
        /// InitializeRfid, so this default is a starting value rather than a guaranteed one.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("2700")]
        public int PowerLevel
        {
            get { return (int)this["PowerLevel"]; }
            set { this["PowerLevel"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int TagContentionSessionIndex
        {
            get { return (int)this["TagContentionSessionIndex"]; }
            set { this["TagContentionSessionIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int TagContentionTargetIndex
        {
            get { return (int)this["TagContentionTargetIndex"]; }
            set { this["TagContentionTargetIndex"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool BeepOffTime
        {
            get { return (bool)this["BeepOffTime"]; }
            set { this["BeepOffTime"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool BeepOnGood
        {
            get { return (bool)this["BeepOnGood"]; }
            set { this["BeepOnGood"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool BeepOnBad
        {
            get { return (bool)this["BeepOnBad"]; }
            set { this["BeepOnBad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseCopyPasteBuffer
        {
            get { return (bool)this["UseCopyPasteBuffer"]; }
            set { this["UseCopyPasteBuffer"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool UseVirtualKeyCodes
        {
            get { return (bool)this["UseVirtualKeyCodes"]; }
            set { this["UseVirtualKeyCodes"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool gen2TagTypes
        {
            get { return (bool)this["gen2TagTypes"]; }
            set { this["gen2TagTypes"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool singleScanType
        {
            get { return (bool)this["singleScanType"]; }
            set { this["singleScanType"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool DecodeRailcarData
        {
            get { return (bool)this["DecodeRailcarData"]; }
            set { this["DecodeRailcarData"] = value; }
        }

        /// <summary>
        /// Defaults to True, so a settings store with no saved value reads as needing the copy.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool UpgradeRequired
        {
            get { return (bool)this["UpgradeRequired"]; }
            set { this["UpgradeRequired"] = value; }
        }
    }
}
