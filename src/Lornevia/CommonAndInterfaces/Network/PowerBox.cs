/*
 * Controls a networked power switch over telnet: the constructor connects, Start begins receiving,
 * and each command goes out as a slash-prefixed line ending in CRLF. ReadPlugStatus sets the read
 * mode, sends the status request and spins until the data handler or the timer changes that mode.
 * Incoming text has its spaces stripped and is fed character by character into a shared buffer.
 * Each carriage return parses one buffered line into the plug dictionary, and the prompt line ends
 * the read.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using De.Mud.Telnet;
using Lornevia.CommonAndInterfaces.ManagedInterfaces;

#endregion

namespace Lornevia.CommonAndInterfaces.Network
{
	public class PowerBox : IPowerBox
	{
		#region PlugStatus

		public class PlugStatus : IPlugStatus
		{
			#region Members

			private int number;
			private string name;
			private bool on;
			#endregion // Member

			public PlugStatus(int number, string name, bool on)
			{
				this.number = number;
				this.name = name;
				this.on = on;
			}

			#region IPlugStatus Members

			public int Number
			{
				get { return this.number; }
				set { this.number = value; }
			}

			public string Name
			{
				get { return this.name; }
				set { this.name = value; }
			}

			public bool On
			{
				get { return this.on; }
				set { this.on = value; }
			}

			#endregion
		} // PlugStatus

		#endregion

		#region ReadMode

		private enum ReadMode
		{
			NoReading,	// Nothing going on
			PlugStatus,	// Reading Plug Status
			Timeout		// We are not gettign anywhere
		}

		#endregion

		#region Members

		private TelnetWrapper telnetWrapper = null;
		/// <summary>
		/// Volatile, so the loop in ReadPlugStatus rereads the mode that the data and timer
		/// handlers write.
		/// </summary>
		private volatile ReadMode readMode = ReadMode.NoReading;

		/// <summary>
		/// Keyed by the plug number text from the reply. Existing entries are updated in place, so
		/// every successful read returns this same dictionary instance.
		/// </summary>
		private Dictionary<String, IPlugStatus> plugList = new Dictionary<string, IPlugStatus>(8);

		// Used in Parsing status
		private StringBuilder stringBuilder = new StringBuilder(256);

		private System.Timers.Timer statusTimer = new System.Timers.Timer();

		#endregion // Members

		#region Constructor

		public PowerBox(string host, int port)
		{
			statusTimer.Elapsed += statusTimer_Elapsed;

			this.telnetWrapper = new TelnetWrapper();
			this.telnetWrapper.Disconnected += OnDisconnect;
			this.telnetWrapper.DataAvailable += OnDataAvailable;
			this.telnetWrapper.TerminalType = "NETWORK-VIRTUAL-TERMINAL";
			this.telnetWrapper.Hostname = host;
			this.telnetWrapper.Port = port;
			this.telnetWrapper.Connect();
		}
		#endregion // Constructor

		#region IPowerBox

		/// <summary>
		/// The timeout is in milliseconds, as Timer.Interval expects. The mode is set before
		/// sending so that a reply arriving at once is still decoded.
		/// </summary>
		public Dictionary<string, IPlugStatus> ReadPlugStatus(int timeout)
		{
			this.readMode = ReadMode.PlugStatus;
			Send("/S");
			statusTimer.Interval = timeout;
			statusTimer.Enabled = true;

			while (this.readMode == ReadMode.PlugStatus)
			{
				// Wait for reply
			}

			statusTimer.Enabled = false;

			// Only the timer sets Timeout, so this means no prompt line arrived in time.
			if (this.readMode == ReadMode.Timeout)
				return null;

			return plugList;
		}

		public bool Start()
		{
			try
			{
				// Returns false without throwing when the constructor's connect did not succeed.
				if (!this.telnetWrapper.Connected)
					return false;
				this.telnetWrapper.Receive();
				return true;
			}
			catch (Exception ex)
			{
				this.telnetWrapper.Disconnect();
				throw ex;
			}
		}

		public void Stop()
		{
			Send("/X,y");
		}

		public void TurnOn(int plugNo, bool on)
		{
			// For example, plugNo 3 with on true sends "/On 3,y".
			Send("/" + (on ? "On " : "Off ") + plugNo +",y");
		}

		public void TurnOn(bool on)
		{
			// The star addresses every plug at once.
			Send("/" + (on ? "On *,y" : "Off *,y"));
		}
		#endregion // IPowerBox
		#region Helper

		private void Send(String command)
		{
			// Commands are dropped without notice while disconnected.
			if (this.telnetWrapper.Connected)
			{
				telnetWrapper.Send(command + telnetWrapper.CRLF);
			}
		}	

		private void OnDisconnect(object sender, EventArgs e)
		{
		} // OnDisconnect

		private void OnDataAvailable(object sender, Net.Graphite.Telnet.DataAvailableEventArgs e)
		{
			// Data arriving outside a status read is discarded.
			switch (this.readMode)
			{
				case ReadMode.NoReading:

					break;
				case ReadMode.PlugStatus:
					DecodePlugStatus(e.Data);
					break;

			}


		}

		#region Plug Status

		private void DecodePlugStatus(String data)
		{
			// With spaces removed, fields compare directly against "ON" and "IPS>".
			String line = data.Replace(" ", "");
			for (int i = 0; i < line.Length; i++)
			{
				char ch = line[i];
				NewChar(ch);
			}
		}

		private void NewChar(char ch)
		{
			switch (ch)
			{
				// Only the carriage return ends a line, so CRLF pairs are not counted as two
				// lines.
				case '\n':
					break;

				case '\r':
					if (AddPlugStatusLine())
					{
						this.readMode = ReadMode.NoReading;
					}
					break;

				default:
					this.stringBuilder.Append(ch);
					break;
			}
		}

		private bool AddPlugStatusLine()
		{
			bool atEndOfList = false;
			if (this.stringBuilder.Length > 0)
			{
				char first = this.stringBuilder[0];
				String[] splits = this.stringBuilder.ToString().Split('|');
				if (splits.Length > 0)
				{
					// Only lines starting with a digit from 1 to 8 are treated as plug rows. Field
					// 0 is the number, field 1 the name and field 3 the state; "2|Pump|x|ON" gives
					// plug 2, named Pump, switched on.
					if (first > '0' && first < '9')
					{
						IPlugStatus plugStatus = new PlugStatus(
						    Convert.ToInt32(splits[0]), splits[1], splits[3] == "ON");

						if (this.plugList.ContainsKey(splits[0]))
						{
							IPlugStatus curPlug = this.plugList[splits[0]];
							curPlug.Name = plugStatus.Name;
							curPlug.On = plugStatus.On;
						}
						else
						{
							this.plugList.Add(splits[0], plugStatus);
						}
					} 
					// The prompt line ends the list and makes NewChar reset the read mode.
					if (splits[0] == "IPS>")
					{
						this.stringBuilder.Remove(0, this.stringBuilder.Length);
						atEndOfList = true;
					}
				}
				// The buffer is cleared after every line so the next line starts empty.
				this.stringBuilder.Remove(0, this.stringBuilder.Length);
			}

			return atEndOfList;
		}

		private void statusTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// A reply that already ended the read keeps its list.
			if (this.readMode == ReadMode.PlugStatus)
				this.readMode = ReadMode.Timeout;
		} 
		#endregion // Plug Status
		#endregion // Helper
	}
}
