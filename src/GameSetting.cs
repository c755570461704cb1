/*
 * Describes one configurable game setting: its group, name, localization key, value type and
 * default value, plus a storage key built from group and setting names.
 */
using System;

namespace Derelicts
{
	public class GameSetting
	{
		public string groupName;
        public string settingName;
		public string localizationKey;
		public GameSettingType type;
		public object defaultValue;

		public string prefsName;

		public GameSetting(string group_, string setting_, string locKey_, GameSettingType type_, object defaultValue_)
		{
            groupName = group_;
            settingName = setting_;
			localizationKey = locKey_;
			type = type_;
			defaultValue = defaultValue_;
			// Joins the two names with a slash, so group "Audio" and setting "Volume" give
			// "Audio/Volume".
			prefsName = String.Format("{0}/{1}", groupName, settingName);
		}
	}
}
