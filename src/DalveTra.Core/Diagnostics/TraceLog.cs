namespace DalveTra.Core.Diagnostics {
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Linq;

	/// <summary>
	/// In addition to the normal Trace and Debug output using the Trace and Debug classes
	/// this class provides methods which control the output according the settings of a trace switch
	/// which resides in the app.config or web.config (depending on the hosting environment) file
	/// </summary>
	public static class TraceLog {
		/// <summary>
		/// The switch is read once at type initialization from the "LevelSwitch" entry; later
		/// config edits need a restart.
		/// </summary>
		private static TraceSwitch appSwitch = new TraceSwitch("LevelSwitch", "Switch in app.config");

		/// <summary>
		/// Switches from the application configuration (AppSettings.LoadTraceConfig); a level is
		/// written when the "LevelSwitch" or any of these switches lets it through.
		/// </summary>
		public static List<TraceSwitch> Switches { get; } = new List<TraceSwitch>();

		private static bool Enabled(TraceLevel level) => appSwitch.Level >= level || Switches.Any(s => s.Level >= level);

		public static void Verbose(string format, params object[] args) {
			// Formatting runs only after the switch check, so suppressed levels cost no string
			// building.
			if (Enabled(TraceLevel.Verbose)) {
				PrintMessage("VERBOSE", string.Format(format, args));
			}
		}
		public static void Info(string format, params object[] args) {
			if (Enabled(TraceLevel.Info)) {
				// Level labels are padded to seven characters so the columns line up.
				PrintMessage("INFO   ", string.Format(format, args));
			}
		}
		public static void Warn(string format, params object[] args) {
			if (Enabled(TraceLevel.Warning)) {
				PrintMessage("WARN   ", string.Format(format, args));
			}
		}
		public static void Error(string format, params object[] args) {
			if (Enabled(TraceLevel.Error)) {
				PrintMessage("ERROR  ", string.Format(format, args));
			}
		}

		public static void Warn(Type source, string format, params object[] args) {
			if (Enabled(TraceLevel.Warning)) {
				PrintMessage("WARN   ", string.Format(format, args), source);
			}
		}
		public static void Error(Type source, string format, params object[] args) {
			if (Enabled(TraceLevel.Error)) {
				PrintMessage("ERROR  ", string.Format(format, args), source);
			}
		}

		private static void PrintMessage(string Level, string Message, Type source = null) {
			// Frame 2 is the caller of Verbose/Info/Warn/Error: frame 0 is PrintMessage and frame
			// 1 the level method. Calling PrintMessage from anywhere else, or inlining, names the
			// wrong method.
			String TraceFromClassName = source?.Name ?? new System.Diagnostics.StackTrace().GetFrame(2).GetMethod().ReflectedType.Name;
			String TraceFromMethodName = new System.Diagnostics.StackTrace().GetFrame(2).GetMethod().Name;
			String TraceLineStart = String.Format("[{0}] - {1} - {2}.{3} - {4}  ", DateTime.Now.ToString(), Level, TraceFromClassName, TraceFromMethodName, Message);

			System.Diagnostics.Trace.WriteLine(TraceLineStart);
		}
	}
}
