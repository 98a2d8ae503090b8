using System.Configuration;
using System.Drawing;

namespace XMLFormatCheck.Editor.UI.Forms.Properties
{
    /// <summary>
    /// Размер и положение окна редактора между запусками
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        [UserScopedSetting]
        [DefaultSettingValue("684, 464")]
        public Size EditorSize
        {
            get { return (Size)this["EditorSize"]; }
            set { this["EditorSize"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0, 0")]
        public Point EditorPosition
        {
            get { return (Point)this["EditorPosition"]; }
            set { this["EditorPosition"] = value; }
        }
    }
}
