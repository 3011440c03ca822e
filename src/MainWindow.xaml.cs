/*
 * Connects a WPF window to a sensor over a serial port, exchanging fixed-size binary frames. On
 * load, a BackgroundWorker calls openSerialPort, which opens the port and sends "R?".
 * Bluetooth_DataReceived runs on the serial port's thread: it assembles frames, decodes them by
 * command byte and queues the results onto the UI thread through Dispatcher.BeginInvoke. A fixed
 * seven-byte reply triggers OnProgModeReached, which reads the EEPROM values. ContinuouslyTimer
 * then polls "R?", and position replies update a label and a 500-point scrolling chart. position,
 * sensorParameter and the bound sensors collection are shared between these paths.
 */
using System;
using System.ComponentModel;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DralaVio.Properties;
using Microsoft.Research.DynamicDataDisplay;
using Microsoft.Research.DynamicDataDisplay.DataSources;

namespace DralaVio
{

	public partial class MainWindow
	{

		/// <summary>
		/// Bluetooth_DataReceived uses these signatures to queue handlers on the dispatcher;
		/// UpdateProgressBarDelegate matches DependencyObject.SetValue so readAllSensorData can set
		/// the progress bar through Dispatcher.Invoke.
		/// </summary>
		public delegate void ByteReceived (string code);
		public delegate void DataReceived (string code, byte cmd);
		public delegate void ProgModeReached ();
		private delegate void UpdateProgressBarDelegate (DependencyProperty dp, object value);

		/// <summary>
		/// Conversion factors for the analog frames in Bluetooth_DataReceived; for example, raw
		/// 1775 gives (1430 - 1775 * 0.80566) / 4.3 + 25, which rounds to 24.99.
		/// </summary>
		public const double LSB = 0.80566;
		public const int V25 = 1430;
		public const double SLOPE = 4.3;

		public event DataReceived dataReceivedEvent;

		/// <summary>
		/// Written from the UI thread and read from the port's own thread in
		/// Bluetooth_DataReceived.
		/// </summary>
		private readonly SerialPort BluetoothPort = new SerialPort ();
		/// <summary>
		/// The port name is read from here, not from the combo box, so SaveSettings must run before
		/// a new port is opened.
		/// </summary>
		private readonly Settings BluetoothSettings = Settings.Default;
		private readonly DispatcherTimer dispatcherTimer = new DispatcherTimer ();
		/// <summary>
		/// Sends "R?" polls on each tick; it is stopped while EEPROM reads or saves are in
		/// progress.
		/// </summary>
		private readonly DispatcherTimer ContinuouslyTimer = new DispatcherTimer ();

		// Global Variable
		public const int MAXCOUNT = 100;
		/// <summary>
		/// Last raw position from a 0x3F frame, shown divided by 1000; 12345 is displayed as
		/// "12.345".
		/// </summary>
		public int position = 0;
		/// <summary>
		/// Counts decoded data frames, excluding ACK, NAK and the fixed link reply; it is
		/// incremented on the serial thread.
		/// </summary>
		public int dataReceived = 0;
		/// <summary>
		/// Filled field by field as replies arrive; the model number is kept in five string parts.
		/// </summary>
		private PARAM_STRUCT sensorParameter;
		/// <summary>
		/// Bound to dockPanel in the constructor; every reply row and status row is added here.
		/// </summary>
		private SensorDatas sensors;
		public int disp_counter;
		public bool isSend = false;

		/// <summary>
		/// Builds the chart: X holds indices 0..499 and every Y holds the current label value, so
		/// the line starts flat. lbl_Position.Content must convert to a double here.
		/// </summary>
		void initChart ()
		{
			headerContents.FontSize = 20;
			headerContents.Text = ("Position = 0.00");
			headerContents.HorizontalAlignment = HorizontalAlignment.Left;
			chartHeader.Content = headerContents;
			plotter.Children.Add (chartHeader);

			for (int i = 0; i < animatedX.Length; i++) {
				animatedX [i] = i;
				animatedY [i] = System.Convert.ToDouble (lbl_Position.Content);
			}

			// X and Y arrays are wrapped separately and joined by CompositeDataSource; only the Y
			// source is kept, because only Y changes later.
			var X_src = new EnumerableDataSource<double> (animatedX);
			X_src.SetXMapping (x => x); //index in Array

			animatedDataSource = new EnumerableDataSource<double> (animatedY);
			animatedDataSource.SetYMapping (y => y);

			plotter.AddLineGraph (new CompositeDataSource (X_src, animatedDataSource),
					new Pen (Brushes.Black, 1),
					new PenDescription (" "));
			plotter.FitToView ();
			plotter.Legend.Visibility = Visibility.Hidden;
		}

		/// <summary>
		/// Sliding window of 500 samples; OnDataReceived shifts it left and writes the newest value
		/// at the end.
		/// </summary>
		public double [] animatedX = new double [500];
		public double [] animatedY = new double [500];
		private EnumerableDataSource<double> animatedDataSource;
		private readonly Header chartHeader = new Header ();
		private readonly TextBlock headerContents = new TextBlock ();

		/// <summary>
		/// Occurs when data bytes are received.  Invoked on the UI thread from Bluetooth_DataReceived.
		/// </summary>
		private void OnDataReceived (string code, byte cmd)
		{
			// Position frames carry a decimal string built by Bluetooth_DataReceived; "2500"
			// becomes position 2500, label "2.5" and header "Position = 2.50".
			if (cmd == 0x3F) {
				try {
					position = System.Convert.ToInt32 (code);
					lbl_Position.Content = System.Convert.ToString (position / 1000.0);
					// The chart updates only while the chart tab (index 2) is shown; the label
					// always updates.
					if (tbc_Window.SelectedIndex == 2) {
						// Drops the oldest sample by shifting one place left; RaiseDataChanged
						// makes the plotter redraw from the changed array.
						Array.Copy (animatedY, 1, animatedY, 0, animatedY.Length - 1);
						animatedY [animatedY.Length - 1] = position / 1000.0;
						animatedDataSource.RaiseDataChanged ();
						headerContents.Text = string.Format ("Position = {0:N2}", animatedY [animatedY.Length - 1]);
					}
				} catch (InvalidOperationException e) {

				}
			} else {
				// Every other command is echoed to the log before it is decoded.
				richTextBox1.AppendText (code + ("\r"));
				richTextBox1.ScrollToEnd ();

				switch (cmd) {
				case (byte) EEPROMData.FIRMWARE:
					// Each reply adds a row, so readAllSensorData clears the list first to avoid
					// duplicates.
					sensorParameter.firmware = System.Convert.ToInt32 (code);
					sensors.Add (new SensorData ("FIRMWARE:", sensorParameter.firmware.ToString ()));
					break;

				case (byte) EEPROMData.SERIALNR:
					sensorParameter.serialnumber = System.Convert.ToInt32 (code);
					sensors.Add (new SensorData ("SERIALNUMBER:", sensorParameter.serialnumber.ToString ()));
					break;

				case (byte) EEPROMData.STROKE:
					sensorParameter.length = System.Convert.ToInt32 (code);
					sensors.Add (new SensorData ("LENGTH:", sensorParameter.length.ToString () + " mm"));
					break;

				case (byte) EEPROMData.START_POS:
					sensorParameter.CH1_Start_Pos = System.Convert.ToInt32 (code);
					sensors.Add (new SensorData ("START:", sensorParameter.CH1_Start_Pos.ToString () + " µm"));
					break;

				case (byte) EEPROMData.END_POS:
					sensorParameter.CH1_End_Pos = System.Convert.ToInt32 (code);
					sensors.Add (new SensorData ("END:", sensorParameter.CH1_End_Pos.ToString () + " µm"));
					break;

				#region Model Number
				case (byte) EEPROMData.MODELNR_1_4:
					// The incoming string has five characters; only the first four belong to this
					// segment. A segment of four NULs is replaced by a single space.
					sensorParameter.modelnumber1_4 = code.Remove (4);
					if (sensorParameter.modelnumber1_4 == ("\0\0\0\0")) {
						sensorParameter.modelnumber1_4 = " ";
					}

					break;

				case (byte) EEPROMData.MODELNR_5_8:
					sensorParameter.modelnumber5_8 = code.Remove (4);
					if (sensorParameter.modelnumber5_8 == ("\0\0\0\0")) {
						sensorParameter.modelnumber5_8 = " ";
					}

					break;

				case (byte) EEPROMData.MODELNR_9_12:
					sensorParameter.modelnumber9_12 = code.Remove (4);
					if (sensorParameter.modelnumber9_12 == ("\0\0\0\0")) {
						sensorParameter.modelnumber9_12 = " ";
					}

					break;

				case (byte) EEPROMData.MODELNR_13_16:
					sensorParameter.modelnumber13_16 = code.Remove (4);
					if (sensorParameter.modelnumber13_16 == ("\0\0\0\0")) {
						sensorParameter.modelnumber13_16 = " ";
					}

					break;

				case (byte) EEPROMData.MODELNR_17_20:
					// The last segment keeps three characters. Its arrival assembles the model
					// from all five parts; parts not yet received are null and concatenate as
					// empty.
					sensorParameter.modelnumber17_20 = code.Substring (0, 3);
					if (sensorParameter.modelnumber17_20 == ("\0\0\0")) {
						sensorParameter.modelnumber17_20 = " ";
					}

					string model = sensorParameter.modelnumber1_4 + sensorParameter.modelnumber5_8 + sensorParameter.modelnumber9_12 + sensorParameter.modelnumber13_16 + sensorParameter.modelnumber17_20;
					lbl_Model.Content = model;
					break;
				#endregion
				}
			}
		}

		/// <summary>
		/// Rebuilds the list from sensorParameter in a fixed order and without the unit suffixes
		/// that OnDataReceived adds.
		/// </summary>
		private void updateGUI ()
		{
			sensors.Clear ();
			sensors.Add (new SensorData ("SERIALNUMBER:", sensorParameter.serialnumber.ToString ()));
			sensors.Add (new SensorData ("FIRMWARE:", sensorParameter.firmware.ToString ()));
			sensors.Add (new SensorData ("LENGTH:", sensorParameter.length.ToString ()));
			sensors.Add (new SensorData ("START:", sensorParameter.CH1_Start_Pos.ToString ()));
			sensors.Add (new SensorData ("END:", sensorParameter.CH1_End_Pos.ToString ()));
		}

		/// <summary>
		/// Appends ACK/NAK markers to the log; unlike OnDataReceived, it does not scroll.
		/// </summary>
		private void OnByteReceived (string code)
		{
			richTextBox1.AppendText (code + ("\r"));
		}

		/// <summary>
		/// Occurs when a serial data receive event arrives.  Processes data bytes 
		/// from the serial port. Six-byte packets (protocol.PACKETSIZE) are assembled
		/// and invoked on OnDataReceived.  Other bytes bypass the OnDataReceived
		/// method and go straight to OnByteReceived.
		/// </summary>
		private void Bluetooth_DataReceived (object sender, SerialDataReceivedEventArgs e)
		{
			// Accumulates the characters of model-number frames.
			string s = "";
			if (!BluetoothPort.IsOpen) return;

			int data;
			byte i = 0;
			byte[] frame = new byte[8];

			// ReadByte blocks for each byte. A normal frame ends when 0x0D is byte number
			// PACKETSIZE+1, and a three-byte reply that starts with 0x06 ends early on 0x0D. If
			// eight bytes arrive without either, the frame is dropped.
			do {
				if (i >= frame.Length) {
					return;
				}

				data = BluetoothPort.ReadByte ();
				frame [i] = (byte) (data);
				i++;

				if (i == 0x03 && data == 0x0D && frame[0] == 0x06) {
					break;
				}
			} while (!(data == 0x0D && i == protocol.PACKETSIZE+0x01));

			// The fixed seven-byte reply, terminator included, signals the link; OnProgModeReached
			// then runs on the UI thread.
			if ((frame[0] == 0x4C) && (frame[1] == 0x49) && (frame[2] == 0x4E) && (frame[3] == 0x4B) && (frame[4] == 0x45) && (frame[5] == 0x44) && (frame[6] == 0x0D)) {
				ProgModeReached del1 = OnProgModeReached;
				this.Dispatcher.BeginInvoke (del1);
			} else if (frame [0] == 0x06) {
				ByteReceived byteIn = OnByteReceived;
				Dispatcher.BeginInvoke (byteIn, "ACK");
			} else if (frame [0] == 0x15) {
				ByteReceived byteIn = OnByteReceived;
				Dispatcher.BeginInvoke (byteIn, "NAK");
			} else {
				dataReceived = dataReceived + 1;

				// frame[1] is the command or address; frames[2..5] hold a value, most significant
				// byte first.
				switch (frame [1]) {

				case (byte)EEPROMData.FIRMWARE:
				case (byte)EEPROMData.SERIALNR:
				case (byte)EEPROMData.STROKE:
				case (byte)EEPROMData.START_POS:
				case (byte)EEPROMData.END_POS:
				case (byte)EEPROMData.GRD:
				case (byte)EEPROMData.SPAN:
				case (byte)EEPROMData.ZERO:
				case (byte)EEPROMData.INWARD:
				case (byte)EEPROMData.CH1_REVERS:
				// Joining the bytes as hex and parsing them gives a big-endian value: 00 00 09 C4
				// becomes "000009C4", which is 2500. It is passed on as a decimal string.
				s = string.Format ("{0:X2}{1:X2}{2:X2}{3:X2}", frame [2], frame [3], frame [4], frame [5]);
					uint dif1 = System.Convert.ToUInt32 (s, 16);
					DataReceived dataIn1 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn1, dif1.ToString (), frame [1]);
					Thread.Sleep (50);
					break;

				case (byte)EEPROMData.MODELNR_1_4:
				case (byte)EEPROMData.MODELNR_5_8:
				case (byte)EEPROMData.MODELNR_9_12:
				case (byte)EEPROMData.MODELNR_13_16:
				case (byte) EEPROMData.MODELNR_17_20:
					// Takes five raw bytes, frame[2] through frame[6]; OnDataReceived trims them
					// to four (or three for the last segment).
					for (int k = 2; k < (2 + 5); k++) {
						s += (char) frame [k];
					}

					DataReceived dataIn2 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn2, s, frame [1]);
					break;

				case 0x3F:
					s = string.Format ("{0:X2}{1:X2}{2:X2}{3:X2}", frame [2], frame [3], frame [4], frame [5]);
					// Parsed as signed, so FFFFFFFF arrives as -1 and negative positions are kept.
					int dif4 = System.Convert.ToInt32 (s, 16);

					DataReceived dataIn4 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn4, dif4.ToString (), frame [1]);
					break;

				case protocol.CH1_REAL_TEMPER:
					s = string.Format ("{0:X2}{1:X2}{2:X2}{3:X2}", frame [2], frame [3], frame [4], frame [5]);
					uint val = System.Convert.ToUInt32 (s, 16);
					// Raw value times LSB, scaled by 1/1000; 4095 gives 3299.18 / 1000, which
					// rounds to 3.3.
					double dif2 = (val) * LSB / 1000.0;

					DataReceived dataIn20 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn20, Math.Round (dif2, 2).ToString (), frame [1]);
					break;

				case protocol.PIC_POWER:
					s = string.Format ("{0:X2}{1:X2}{2:X2}{3:X2}", frame [2], frame [3], frame [4], frame [5]);
					uint val2 = System.Convert.ToUInt32 (s, 16);
					// 1000 gives 0.80566 * 8.05 + 1 = 7.4856, which rounds to 7.49.
					double dif5 = ((val2) * LSB) / 1000.0*8.05+1;

					DataReceived dataIn5 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn5, Math.Round (dif5, 2).ToString (), frame [1]);
					break;

				case protocol.CH1_TEMPER_READ:
					s = string.Format ("{0:X2}{1:X2}{2:X2}{3:X2}", frame [2], frame [3], frame [4], frame [5]);
					uint val1 = System.Convert.ToUInt32 (s, 16);
					// V25 minus raw times LSB, divided by SLOPE, plus 25; see the worked case at
					// LSB.
					double dif3 = (V25-val1 * LSB) / SLOPE + 25;

					DataReceived dataIn3 = OnDataReceived;
					Dispatcher.BeginInvoke (dataIn3, Math.Round (dif3, 2).ToString (), frame [1]);
					break;

				default:
					break;
				}
			}

			// Frames that arrive together raise a single event, so the rest of the buffer is read here.
			if (BluetoothPort.IsOpen && BluetoothPort.BytesToRead > 0)
				Bluetooth_DataReceived (sender, e);
		}

		/// <summary>
		/// Runs on the UI thread once the link reply arrives. It stops the connect timer, hides the
		/// connection layout, reads the EEPROM values, switches to the settings tabs and marks
		/// Bluetooth as enabled.
		/// </summary>
		private void OnProgModeReached ()
		{
			dispatcherTimer.Stop ();
			Thread.Sleep (10);
			txtConInfo.Text = "Reading Sensor Data...";
			Thread.Sleep (10);
			LayoutRoot.Visibility = Visibility.Hidden;
			progressBar2.Visibility = Visibility.Visible;
			readAllSensorData ();
			tbc_Window.SelectedIndex = 1;
			tbc_Settings.SelectedIndex = 0;
			sensors.Add (new SensorData ("Bluetooth®:", "Enable"));
			BT_enable = true;
		}

		// Method to Read All Sensor Data from EEPROM
		private void readAllSensorData ()
		{
			// Each step waits RECV_TIME for the reply and then SPACE_TIME; the five steps take
			// about 1.25 s and raise progress by 20 each, reaching 100.
			const int SPACE_TIME = 50;
			const int RECV_TIME = 200;
			double progress = 0.0;
			progressBar1.Value = 0;

			// Polling stops so "R?" requests are not interleaved with the EEPROM reads; it
			// restarts at the end.
			ContinuouslyTimer.Stop ();
			UpdateProgressBarDelegate updPbDel1 = new UpdateProgressBarDelegate (progressBar2.SetValue);
			sensors.Clear ();

			SendData (protocol.ADR_READ, (byte)EEPROMData.SERIALNR);
			Thread.Sleep (RECV_TIME);
			progress += 20;
			this.Dispatcher.Invoke (updPbDel1, System.Windows.Threading.DispatcherPriority.Background, new object[] { ProgressBar.ValueProperty, progress });
			Thread.Sleep (SPACE_TIME);

			SendData (protocol.ADR_READ, (byte)EEPROMData.FIRMWARE);
			Thread.Sleep (RECV_TIME);
			progress += 20;
			this.Dispatcher.Invoke (updPbDel1, System.Windows.Threading.DispatcherPriority.Background,
							new object[] { ProgressBar.ValueProperty, progress });
			Thread.Sleep (SPACE_TIME);


			SendData (protocol.ADR_READ, (byte)EEPROMData.STROKE);
			Thread.Sleep (RECV_TIME);
			progress += 20;
			this.Dispatcher.Invoke (updPbDel1, System.Windows.Threading.DispatcherPriority.Background,
							new object[] { ProgressBar.ValueProperty, progress });
			Thread.Sleep (SPACE_TIME);

			// END_POS is requested before START_POS, so the rows appear in that order.
			SendData (protocol.ADR_READ, (byte)EEPROMData.END_POS);
			Thread.Sleep (RECV_TIME);
			progress += 20;
			this.Dispatcher.Invoke (updPbDel1, System.Windows.Threading.DispatcherPriority.Background,
							new object[] { ProgressBar.ValueProperty, progress });
			Thread.Sleep (SPACE_TIME);

			SendData (protocol.ADR_READ, (byte)EEPROMData.START_POS);
			Thread.Sleep (RECV_TIME);
			progress += 20;
			this.Dispatcher.Invoke (updPbDel1, System.Windows.Threading.DispatcherPriority.Background,
							new object[] { ProgressBar.ValueProperty, progress });
			Thread.Sleep (SPACE_TIME);

			ContinuouslyTimer.Start ();
		}

		/// <summary>
		/// Sends a two-byte command and address and logs the command as a character and the address
		/// as a decimal number. Nothing is sent or logged while the port is closed.
		/// </summary>
		private void SendData (byte cmd, byte adr)
		{
			byte[] txBuffer = new byte[2];
			txBuffer [0] = cmd;
			txBuffer [1] = adr;
			if (BluetoothPort.IsOpen) {
				BluetoothPort.Write (txBuffer, 0, txBuffer.Length);
				richTextBox1.AppendText ("[" + System.Convert.ToChar (cmd) + "][" + adr + "]\r");
				Thread.Sleep (2);
			}
		}

		/// <summary>
		/// data needs at least four bytes, and they are sent in reverse order. On a little-endian
		/// machine, BitConverter.GetBytes(2500) is C4 09 00 00, which goes out as 00 00 09 C4, the
		/// same order Bluetooth_DataReceived reads. The log shows data in its original order.
		/// </summary>
		private void SendData (byte cmd, byte adr, byte[] data)
		{
			byte[] txBuffer = new byte[protocol.PACKETSIZE];
			txBuffer [0] = cmd;
			txBuffer [1] = adr;
			txBuffer [2] = data [3];
			txBuffer [3] = data [2];
			txBuffer [4] = data [1];
			txBuffer [5] = data [0];

			if (BluetoothPort.IsOpen) {
				BluetoothPort.Write (txBuffer, 0, txBuffer.Length);
				richTextBox1.AppendText ("[" + System.Convert.ToChar (cmd) + "][" + adr + "][" + BitConverter.ToString (data) + "]\r");
				Thread.Sleep (2);
			}
		}

		private void InitializeControlValues ()
		{
			cmb_port.Text = BluetoothSettings.Port;
		}

		/// <summary>
		/// Tries up to ten times, reporting 10% per try. openCOMPort calls bw.CancelAsync, so after
		/// the first try CancellationPending is set and the loop ends at i = 2.
		/// </summary>
		private void bw_DoWork (object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = sender as BackgroundWorker;

			for (int i = 1; i <= 10; i++) {
				if (worker.CancellationPending) {
					e.Cancel = true;
					break;
				}
				else {
					openSerialPort ();

					Thread.Sleep (50);
					worker.ReportProgress (i * 10);
				}
			}
		}

		/// <summary>
		/// Occurs when user tries to close the form.  Unused.
		/// </summary>
		private void OnClose (object sender, CancelEventArgs args)
		{
			// Tells the sensor to leave its modes and waits 500 ms before saving settings.
			ContinuouslyTimer.Stop ();
			SendData (protocol.ADR_WRITE_FLAGS, protocol.TERMINATE_MODES);
			Thread.Sleep (500);
			SaveSettings ();
		}

		/// <summary>
		/// Occurs when the form is closing. Saves any settings that may have changed.
		/// </summary>
		private void SaveSettings ()
		{
			// Stores the combo box text, which openCOMPort later reads back as the port name.
			BluetoothSettings.Port = cmb_port.Text;
			BluetoothSettings.Save ();
		}

		/// <summary>
		/// Gets COM port identified by user from the dropdown list.
		/// Attempts to open the com port of the sensor
		/// </summary>
		private bool openSerialPort ()
		{
			// openCOMPort returns true on failure, so a failure maps to false here. Otherwise the
			// status is set from IsOpen; this update is queued after openCOMPort's own, so it is
			// the one left showing.
			if (openCOMPort () == true) {
				MessageBox.Show ("Could not open COM Port: " + BluetoothPort.PortName + "\r" +
								 "Most likely it is already in use, has been removed, or is unavailable." +
								 "",
								 "COM Port: " + BluetoothPort.PortName + " Unavalible!",
								 MessageBoxButton.OK, MessageBoxImage.Warning);
				return false;
			} else if (BluetoothPort.IsOpen) {
				this.Dispatcher.BeginInvoke (new Action (() => {
					Item0.Text = ("COM Port open.");
				}));
			} else {
				this.Dispatcher.BeginInvoke (new Action (() => {
					Item0.Text = ("COM Port closed.");
				}));
			}

			return true;
		}

		/// <summary>
		/// Closes the serial port if it's open.
		/// Otherwise sets the port name and handshake state and
		/// opens the serial port.
		/// </summary>
		private bool openCOMPort ()
		{
			// Toggles the port: an open port is closed, and a closed one is configured from
			// settings, opened and sent "R?". An exception from opening or writing sets failed.
			bool failed = false;
			// If the port is open, close it.
			if (BluetoothPort.IsOpen == true)
				BluetoothPort.Close ();
			else {
				// Set the port's settings
				try {
					BluetoothPort.PortName = BluetoothSettings.Port;
					BluetoothPort.Handshake = Handshake.None;

					if (BluetoothPort.IsOpen == true) BluetoothPort.Close (); // if open, then close
					BluetoothPort.Open ();
					SendProg ();
				} catch (Exception e) {
					MessageBox.Show (e.Message);
					failed = true;
				}
			}

			if (failed == false) {
				this.Dispatcher.BeginInvoke (new Action (() => {
					Item0.Text = ("COM Port open.");
				}));
			} else {
				this.Dispatcher.BeginInvoke (new Action (() => {
					Item0.Text = ("COM Port closed.");
				}));
			}

			// Ends the bw_DoWork retry loop after the current try; the worker was created with
			// cancellation support.
			bw.CancelAsync ();
			return failed;
		}

		/// <summary>
		/// function called in response to timer tick event
		/// the code requests the measurand value from the sensor
		/// </summary>
		private void ContinuouslyTimer_Tick (object sender, EventArgs e)
		{
			// Each tick sends one "R?" request; replies are handled in Bluetooth_DataReceived.
			if (BluetoothPort.IsOpen)
				BluetoothPort.Write ("R?");
		}

		/// <summary>
		/// Executed after connection to the sensor was done.
		/// Sends a read request to the sensor.
		/// </summary>
		private void SendProg ()
		{
			// Sends the same "R?" request that the poll timer uses, right after the port opens.
			try {
				BluetoothPort.Write ("R?");
			} catch (InvalidCastException iCE) {
			}
		}

		#region Win Form Functions
		/// <summary>
		/// Settings are reloaded before controls are filled, and the receive handler is attached
		/// before any port is opened. sensors and the worker are set up before Window_Loaded_1 can
		/// start the worker.
		/// </summary>
		public MainWindow ()
		{
			BluetoothSettings.Reload ();
			InitializeComponent ();
			InitializeControlValues ();
			BluetoothPort.DataReceived += new SerialDataReceivedEventHandler (Bluetooth_DataReceived);


			// The combo box lists EEPROMData values; read, write and save use its index as the
			// address.
			cmb_adress.ItemsSource = Enum.GetValues (typeof (EEPROMData));
			cmb_adress.SelectedIndex = 0;
			sensors = new SensorDatas ();
			dockPanel.DataContext = sensors;

			bw.WorkerReportsProgress = true;
			bw.WorkerSupportsCancellation = true;
			bw.DoWork += new DoWorkEventHandler (bw_DoWork);
		}

		/// <summary>
		/// initChart runs before the worker starts, so animatedDataSource exists before any
		/// position frame can reach OnDataReceived.
		/// </summary>
		private void Window_Loaded_1 (object sender, RoutedEventArgs e)
		{
			tbc_Window.SelectedIndex = 0; // show splash screen

			string ver = Assembly.GetExecutingAssembly ().GetName ().Version.ToString ();
			version.Text = "Version: " + ver;

			// fill in the com port info
			cmb_port.Items.Clear ();
			foreach (string s in SerialPort.GetPortNames ()) {
				cmb_port.Items.Add (s);              //this loads the com ports available
			}
			cmb_port.SelectedValue = BluetoothSettings.Port;

			initChart ();
			bw.RunWorkerAsync (); // and, go
		}

		/// <summary>
		/// Goes to the settings tabs without a port; the status reads demo mode.
		/// </summary>
		private void OnSkip_Click (object sender, RoutedEventArgs e)
		{
			dispatcherTimer.Stop ();
			tbc_Window.SelectedIndex = 1;
			tbc_Settings.SelectedIndex = 1;
			Item0.Text = "COM Port DEMO.";
		}

		/// <summary>
		/// The handler is removed before it is added so repeated selections never attach it twice.
		/// Polling runs every MAXCOUNT (100) ms while tab 0 is selected.
		/// </summary>
		private void tbc_SettingsChanged (object sender, SelectionChangedEventArgs e)
		{
			if (tbc_Settings.SelectedIndex == 0) {
				ContinuouslyTimer.Tick -= ContinuouslyTimer_Tick;
				ContinuouslyTimer.Tick += ContinuouslyTimer_Tick;
				ContinuouslyTimer.Interval = new TimeSpan (0, 0, 0, 0, MAXCOUNT);
				ContinuouslyTimer.Start ();
			} else ContinuouslyTimer.Stop ();
		}

		private void mtssensor_Click (object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Toggles fast 10 ms polling and updates the button caption to match.
		/// </summary>
		private void btn_ReadPosition_Click (object sender, RoutedEventArgs e)
		{
			if (ContinuouslyTimer.IsEnabled == false) {
				ContinuouslyTimer.Tick -= ContinuouslyTimer_Tick;
				ContinuouslyTimer.Tick += ContinuouslyTimer_Tick;
				ContinuouslyTimer.Interval = new TimeSpan (0, 0, 0, 0, 10);
				ContinuouslyTimer.Start ();
				btn_ReadPosition.Content = "Stop Read";
			} else {
				ContinuouslyTimer.Stop ();
				btn_ReadPosition.Content = "Start Read";
			}
		}

		private void btn_ReadThreshold_Click (object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Tab index 2 is the one whose position updates also feed the chart.
		/// </summary>
		private void btn_Chart_Click (object sender, RoutedEventArgs e)
		{
			tbc_Window.SelectedIndex = 2;
		}

		private void btn_openCOMPORT_Click (object sender, RoutedEventArgs e)
		{
			SaveSettings ();
			openSerialPort ();
		}

		private void btn_sendProg_Click (object sender, RoutedEventArgs e)
		{
		}

		#endregion

		private void btn_readAll_Click (object sender, RoutedEventArgs e)
		{
			readAllSensorData ();
		}

		private void btn_read_Click (object sender, RoutedEventArgs e)
		{
			// The address is the index of the selected EEPROMData entry in the list.
			SendData (protocol.ADR_READ, (byte)cmb_adress.SelectedIndex);
		}

		private void btn_write_Click (object sender, RoutedEventArgs e)
		{
			// The text must parse as an Int32; 2500 is sent as 00 00 09 C4 by the three-argument
			// SendData.
			SendData (protocol.ADR_WRITE, (byte)cmb_adress.SelectedIndex, BitConverter.GetBytes (System.Convert.ToInt32 (txb_data.Text)));
		}

		private void btn_save_Click (object sender, RoutedEventArgs e)
		{
			// 0x53 is the ASCII 'S' save command, as sent by the Adjustment tab's Save.
			SendData (0x53, (byte)cmb_adress.SelectedIndex);
		}

		private void btn_ChartClose_Click (object sender, RoutedEventArgs e)
		{
			tbc_Window.SelectedIndex = 1;
		}

		/// <summary>
		/// Sends the current position as the zero point. The shifts build a big-endian value
		/// independent of machine byte order: 2500 gives 00 00 09 C4.
		/// </summary>
		private void btn_GetMagnetPosZero_Click (object sender, RoutedEventArgs e)
		{
			txt_ZeroPos.Text = System.Convert.ToString (position);
			byte[] cmd_Buffer = new byte[protocol.PACKETSIZE];
			cmd_Buffer [0] = protocol.ADR_WRITE_ZERO;
			cmd_Buffer [1] = (byte)ADJ.ZERO;
			cmd_Buffer [2] = (byte)(position >> 24);
			cmd_Buffer [3] = (byte)(position >> 16);
			cmd_Buffer [4] = (byte)(position >> 8);
			cmd_Buffer [5] = (byte)position;

			if (BluetoothPort.IsOpen)
				BluetoothPort.Write (cmd_Buffer, 0, cmd_Buffer.Length);
 		}

		private void updatePosGUI ()
		{
			lbl_Position.Content.ToString ();
		}

		/// <summary>
		/// Polling pauses around the save command so it goes out on its own.
		/// </summary>
		private void btn_saveAdj_Click (object sender, RoutedEventArgs e)
		{
			ContinuouslyTimer.Stop ();
			SendData (0x53, 0x00);

			ContinuouslyTimer.Start ();
		}

		/// <summary>
		/// Uses the same command byte as the zero capture and differs only in the ADJ.SPAN address.
		/// </summary>
		private void btn_GetMagnetPosSpan_Click (object sender, RoutedEventArgs e)
		{
			txt_SpanPos.Text = System.Convert.ToString (position);
			byte[] cmd_Buffer = new byte[protocol.PACKETSIZE];
			cmd_Buffer [0] = protocol.ADR_WRITE_ZERO;
			cmd_Buffer [1] = (byte)ADJ.SPAN;
			cmd_Buffer [2] = (byte)(position >> 24);
			cmd_Buffer [3] = (byte)(position >> 16);
			cmd_Buffer [4] = (byte)(position >> 8);
			cmd_Buffer [5] = (byte)position;

			if (BluetoothPort.IsOpen)
				BluetoothPort.Write (cmd_Buffer, 0, cmd_Buffer.Length);
		}

		private void tbc_Window_SelectionChanged (object sender, SelectionChangedEventArgs e)
		{

		}

		/// <summary>
		/// readAllSensorData clears the list, so the Bluetooth status row is added again
		/// afterwards.
		/// </summary>
		private void btn_reload_Click (object sender, RoutedEventArgs e)
		{
			if (BT_enable == true) {
				readAllSensorData ();
				sensors.Add (new SensorData ("Bluetooth®:", "Enable"));
			}
			else {
				sensors.Clear ();
				sensors.Add (new SensorData ("Bluetooth®:", "Disable"));
			}
		}

		/// <summary>
		/// Same shutdown sequence as OnClose, without the 500 ms wait.
		/// </summary>
		private void Window_Closed_1 (object sender, EventArgs e)
		{
			ContinuouslyTimer.Stop ();
			SendData (protocol.ADR_WRITE_FLAGS, protocol.TERMINATE_MODES);
			SaveSettings ();
		}

		/// <summary>
		/// Set by OnProgModeReached and cleared by btn_disable_Click; it decides what
		/// btn_reload_Click does.
		/// </summary>
		public bool BT_enable;
		private readonly BackgroundWorker bw = new BackgroundWorker ();

		/// <summary>
		/// Acts only while enabled: it clears the list, stops polling and sends the terminate
		/// flags.
		/// </summary>
		private void btn_disable_Click (object sender, RoutedEventArgs e)
		{
			if (BT_enable == true) {
				BT_enable = false;
				sensors.Clear ();
				ContinuouslyTimer.Stop ();
				SendData (protocol.ADR_WRITE_FLAGS, protocol.TERMINATE_MODES);
				sensors.Add (new SensorData ("Bluetooth®:", "Disable"));
			}
		}
	}
}
