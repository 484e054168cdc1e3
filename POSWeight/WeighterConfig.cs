using System;

namespace POSWeight {
	/// <summary>
	/// Fields keep these defaults unless set otherwise.
	/// </summary>
	public class WeighterConfig {
		public string Type = "ZFOC";			// Weighter type
		public int ServerPort = 80;				// Local server listening port
		public String PortName = "COM3";		// COM port where scale is connected
		public Boolean Simulate = false;		// Simulate response
		public Boolean Sleep = false;			// Sleep before simulate response
	}
}
