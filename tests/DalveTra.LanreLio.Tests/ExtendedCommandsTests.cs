/*
 * Checks that ExtendedCommands.SetMeValue can write a parameter that plain G2 SetValue refuses. It
 * uses the g2 and querySet fields that the G2Tests constructor builds.
 */
using DalveTra.LanreLio.Core;
using static DalveTra.LanreLio.Core.LanreLioG2Cmd;

namespace DalveTra.LanreLio.Tests
{
	/// <summary>
	/// ExtendedCommands.SetMeValue, as the parameter controls write parameters that are not WRITABLE.
	/// </summary>
	public partial class G2Tests
	{
		[Fact]
		public void SetMeValueWritesParametersThatAreNotWritable()
		{
			// Plain G2 refuses this write with server error 4. The extended path below then
			// succeeds for both an int and a string, and both read back.
			Assert.Equal(4, ServerErrorCode(() => g2.SetValue(1, 102, 1, MeParType.Int32, 4711)));

			ExtendedCommands extended = new ExtendedCommands(querySet);
			extended.SetMeValue(1, 102, 1, MeParType.Int32, 4711);
			extended.SetMeValue(2, 1120, 1, MeParType.C_STRING, "E12 over temperature");
			Assert.Equal(4711, (int)g2.GetValue(1, 102, 1, MeParType.Int32));
			Assert.Equal("E12 over temperature", (string)g2.GetBigData(2, 1120, 1, MeParType.C_STRING));
		}
	}
}
