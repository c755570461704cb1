/*
 * Lists setting control kinds and font families, and the contract each setting control meets: it
 * is initialized with a name, a title and an untyped value, and SetValue can suppress change
 * notifications.
 */
using System.Xml.Schema;

namespace Derelicts
{
    public enum GameSettingType
    {
        None,
        Toggle,
        Slider,
        Button,
        Resolution,
        Language,
        Keybind,
        FPSLimit,
        ScreenMode,
    }

    public enum LanguageFontType
    {
        Exo,
        Komika,
        KomikaTitle,
        ActionMan,
        Heavyweight
    }

    public delegate void GameSettingChangedHandler(object value);

    public interface ISettingsControl
    {
        string SettingName { get; }

        object Value { get; }

        void Initialize(string settingName, string title, object value);

        void SetValue(object value, bool sendNotifications = true);
    }
}
