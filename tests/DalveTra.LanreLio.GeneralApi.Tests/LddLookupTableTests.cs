/*
 * Writes each malformed CSV into a temporary file and checks that ParseCSV throws a LutException
 * whose message starts with the expected text. Every row is parsed against the same LutLimits(1,
 * 4, 2, 3), so the record counts in the rows only mean something against that fixed set.
 */
using System;
using System.IO;
using DalveTra.LanreLio.LDD.LookupTable;

namespace DalveTra.LanreLio.GeneralApi.Tests
{
	/// <summary>
	/// The LDD-112x lookup table: the CSV errors that ParseCSV refuses.
	/// </summary>
	public class LddLookupTableTests : IDisposable
	{
		/// <summary>
		/// xUnit creates a new class instance per test, so each test gets its own empty temp file,
		/// which Dispose deletes.
		/// </summary>
		private readonly string path = Path.GetTempFileName();

		public void Dispose()
		{
			File.Delete(path);
		}

		[Theory]
		[InlineData("The first header column", "Table Instanz;1\nr0;1")]
		[InlineData("Invalid instance 5", "Table Instance;5\nr0;1")]
		[InlineData("Duplicate instance", "Table Instance;1;1\nr0;1;2")]
		[InlineData("Missing column", "Table Instance;1;2\nr0;1")]
		[InlineData("Not enough records", "Table Instance;1\nr0;1\nr1;")]
		[InlineData("Unexpected data after end", "Table Instance;1\nr0;1\nr1;2\nr2;\nr3;3")]
		[InlineData("Too many records", "Table Instance;1\nr0;1\nr1;2\nr2;3\nr3;4")]
		[InlineData("Invalid record data", "Table Instance;1\nr0;1,5")]
		public void CsvErrorsAreRefused(string message, string csv)
		{
			File.WriteAllText(path, csv);
			// Only the start of the message is compared, so any detail after it may vary.
			Assert.StartsWith(message, Assert.Throws<LutException>(() => LutParseFile.ParseCSV(path, new LutLimits(1, 4, 2, 3))).Message);
		}
	}
}
