namespace DralaVio
{
	/// <summary>
	/// Addresses of the sensor's stored data. Each value is its place in the list, because the
	/// Read and Save buttons send the index of the selected entry as the address.
	/// </summary>
	public enum EEPROMData : byte
	{
		FIRMWARE,
		SERIALNR,
		STROKE,
		START_POS,
		END_POS,
		GRD,
		SPAN,
		ZERO,
		INWARD,
		CH1_REVERS,
		MODELNR_1_4,
		MODELNR_5_8,
		MODELNR_9_12,
		MODELNR_13_16,
		MODELNR_17_20
	}

	/// <summary>
	/// The adjustment written with ADR_WRITE_ZERO, sent as the second byte.
	/// </summary>
	public enum ADJ : byte
	{
		ZERO,
		SPAN
	}

	/// <summary>
	/// Commands and addresses of the sensor's serial protocol.
	/// </summary>
	public static class protocol
	{
		// A frame is six bytes followed by 0x0D.
		public const int PACKETSIZE = 6;

		// Commands, sent as ASCII letters.
		public const byte ADR_READ = 0x52;		// 'R'
		public const byte ADR_WRITE = 0x57;		// 'W'
		public const byte ADR_WRITE_ZERO = 0x5A;	// 'Z'
		public const byte ADR_WRITE_FLAGS = 0x46;	// 'F'

		// Flag value that ends the sensor's current mode.
		public const byte TERMINATE_MODES = 0x00;

		// Addresses of measured values, beside the EEPROM addresses and the position (0x3F).
		public const byte CH1_REAL_TEMPER = 0x40;
		public const byte PIC_POWER = 0x41;
		public const byte CH1_TEMPER_READ = 0x42;
	}
}
