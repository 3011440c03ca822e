namespace DralaVio
{
	/// <summary>
	/// The sensor's stored data as read from its EEPROM.
	/// </summary>
	public struct PARAM_STRUCT
	{
		public int firmware;
		public int serialnumber;
		public int length;
		public int gradient;
		public int CH1_Start_Pos;
		public int CH1_End_Pos;
		public string modelnumber1_4;
		public string modelnumber5_8;
		public string modelnumber9_12;
		public string modelnumber13_16;
		public string modelnumber17_20;
	}
}
