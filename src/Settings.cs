using System.Configuration;

namespace DralaVio.Properties
{
	/// <summary>
	/// The user's saved settings: the COM port of the sensor.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static readonly Settings defaultInstance = (Settings) Synchronized (new Settings ());

		public static Settings Default {
			get { return defaultInstance; }
		}

		[UserScopedSetting]
		[DefaultSettingValue ("COM1")]
		public string Port {
			get { return (string) this ["Port"]; }
			set { this ["Port"] = value; }
		}
	}
}
