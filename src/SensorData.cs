namespace DralaVio
{
	/// <summary>
	/// One line of the sensor data list: a name such as "FIRMWARE:" and its value.
	/// </summary>
	public class SensorData
	{
		private readonly string name;
		private readonly string value;

		public SensorData (string name, string value)
		{
			this.name = name;
			this.value = value;
		}

		public override string ToString ()
		{
			return name + " " + value;
		}
	}
}
