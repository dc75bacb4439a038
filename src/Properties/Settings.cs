using System.Configuration;

namespace RemixOSPlayer.Properties
{
    sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool isRatingDialogShown
        {
            get { return (bool)this["isRatingDialogShown"]; }
            set { this["isRatingDialogShown"] = value; }
        }
    }
}
