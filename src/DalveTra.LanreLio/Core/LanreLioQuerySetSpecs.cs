using System;

namespace DalveTra.LanreLio.Core
{
	/// <summary>
	/// Options for one query or set.
	/// </summary>
	public class LanreLioQuerySetSpecs
	{
		/// <summary>
		/// Number of attempts (1 = no repetition) when the device does not answer correctly.
		/// </summary>
		public int NrOfReTrials { get; set; } = 3;

		/// <summary>
		/// When true, a failed call clears the query set's ready flag.
		/// </summary>
		public bool ResetReadyFlagOnFail { get; set; } = true;

		/// <summary>
		/// Time to wait for each answer; null: the phy's timeout.
		/// </summary>
		public TimeSpan? RxTimeout { get; set; }

		/// <summary>
		/// When set, the phy runs at this speed for this call only.
		/// </summary>
		public int? TemporaryBaudRate { get; set; }
	}
}
