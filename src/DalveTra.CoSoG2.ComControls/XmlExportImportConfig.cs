/*
 * Writes and reads a configuration XML file: a fixed Info header is followed by sections that each
 * XmlExportImportConfigBase child adds or reads, in argument order. Export builds the root and
 * Info, lets each child append under root, then saves. Import loads the file, checks the company
 * and IdentificationString, records on the shared XSettings whether the serial matches and the
 * IgnoreOnlyIfSnIsEqual flag, and then calls each child. The XSettings object carries these flags
 * from the manager to the children.
 */
using System;
using System.Xml;
using DalveTra.Core.Diagnostics;
using DalveTra.WpfCore.ObjectHelper;
using System.Windows;
using System.Threading;
using Microsoft.Win32;
using DalveTra.LanreLio.Core;

namespace DalveTra.CoSoG2.ComControls
{
	public abstract class XmlExportImportConfigBase
	{
		/// <summary>
		/// Config of export
		/// </summary>
		public class XSettings
		{
			public string Path;

			/// <summary>
			/// Check against deviceType...
			/// </summary>
			public string IdentificationString;
			/// <summary>
			/// Software Version when exported
			/// </summary>
			public Version ConfigurationSoftwareVersion;

			/// <summary>
			/// Serial Number of device must match
			/// </summary>
			internal bool SnIsEqual { get; set; }
			/// <summary>
			/// Will be only set if Serial Number is matching
			/// </summary>
			internal bool IgnoreOnlyIfSnIsEqual { get; set; }
			public bool IgnoreMissingImportParameters { get; set; }
		}

		internal abstract bool RunExport(XmlNode xRoot, XSettings set);

		/// <summary>
		/// Returning true reports a problem; the manager then logs a warning but still runs the
		/// other children.
		/// </summary>
		internal abstract bool RunImport(XmlNode xRoot, XSettings set);
	}

	/// <summary>
	/// Export/Import Configuration for each control
	/// </summary>
	internal static class XmlExportImportConfigManager
	{
		/// <summary>
		/// No exception is caught here, so a failure in the header or in a child propagates and no
		/// file is saved.
		/// </summary>
		internal static void RunExport(XmlExportImportConfigBase.XSettings set, params XmlExportImportConfigBase[] xmlChildren)
		{
			TraceLog.Info("Start saving to XML file Path: {0}", set.Path);

			var doc = new XmlDocument();
			// Write down the XML declaration
			var xmlDeclaration = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
			// Create the root element
			doc.AppendChild(xmlDeclaration);
			// The single root element, which import looks up as "/root".
			var xRoot = doc.CreateElement("root");
			doc.AppendChild(xRoot);

			//
			var xInfo = doc.CreateElement("Info");

			var subElem = doc.CreateElement("CompanyName");
			// Import rejects a file unless this text matches exactly, as an ordinal string
			// comparison.
			subElem.InnerText = "Northwind Instruments Ltd";
			xInfo.AppendChild(subElem);

			subElem = doc.CreateElement("IdentificationString");
			subElem.InnerText = set.IdentificationString;
			xInfo.AppendChild(subElem);

			subElem = doc.CreateElement("ConfigurationSoftwareVersion");
			// ConfigurationSoftwareVersion must be set, or ToString throws a
			// NullReferenceException.
			subElem.InnerText = set.ConfigurationSoftwareVersion.ToString();
			xInfo.AppendChild(subElem);

			subElem = doc.CreateElement("DeviceSerialNumber");
			// Import parses this with int.Parse and compares it with the same DirectAccess value
			// cast to int.
			subElem.InnerText = DirectAccess.GetValue(102, 1).ToString();
			xInfo.AppendChild(subElem);

			subElem = doc.CreateElement("IgnoreOnlyIfSnIsEqual");
			// This is written as "False" on every export.
			subElem.InnerText = false.ToString();
			xInfo.AppendChild(subElem);

			subElem = doc.CreateElement("SaveDate");
			// The "R" format writes an RFC1123 pattern and labels it "GMT", so it is given UTC.
			subElem.InnerText = DateTime.UtcNow.ToString("R");
			xInfo.AppendChild(subElem);

			// This block is informational; import reads none of it.
			subElem = doc.CreateElement("ComputerInformation");
			XmlElement subElem2 = doc.CreateElement("MachineName");
			subElem2.InnerText = Environment.MachineName;
			subElem.AppendChild(subElem2);
			subElem2 = doc.CreateElement("UserName");
			subElem2.InnerText = Environment.UserName;
			subElem.AppendChild(subElem2);
			subElem2 = doc.CreateElement("Is64BitOperatingSystem");
			subElem2.InnerText = Environment.Is64BitOperatingSystem.ToString();
			subElem.AppendChild(subElem2);
			subElem2 = doc.CreateElement("OSVersion");
			subElem2.InnerText = Environment.OSVersion.ToString();
			subElem.AppendChild(subElem2);
			subElem2 = doc.CreateElement("CLRVersion");
			subElem2.InnerText = Environment.Version.ToString();
			subElem.AppendChild(subElem2);
			subElem2 = doc.CreateElement("ComputerCulture");
			subElem2.InnerText = Thread.CurrentThread.CurrentCulture.ToString();
			subElem.AppendChild(subElem2);
			xInfo.AppendChild(subElem);

			xRoot.AppendChild(xInfo);

			//  call custom export functions
			foreach (var child in xmlChildren)
				child.RunExport(xRoot, set);

			// Saving comes last, so the file reflects every child's additions.
			doc.Save(set.Path);
		}

		/// <summary>
		/// Failures are logged, not thrown, so the caller cannot tell whether the import succeeded.
		/// </summary>
		internal static void RunImport(XmlExportImportConfigBase.XSettings set, params XmlExportImportConfigBase[] xmlChildren)
		{
			var isRuntimeException = false;
			TraceLog.Info("Importing from XML file Path: {0}", set.Path);

			try
			{
				var doc = new XmlDocument();
				// With no resolver, Load fetches no external DTDs or entities.
				doc.XmlResolver = null;
				doc.Load(set.Path);

			 
				// A failed check here throws before any child runs.
				var xRoot = SelectSingleNodeOrException(doc, "/root", "TOP node not found in xml document!");

				var companyName = SelectSingleNodeOrException(xRoot, "Info/CompanyName").InnerText;
				if (companyName != "Northwind Instruments Ltd")
					throw new Exception("Wrong CompanyName detected: " + companyName);

				var identificationString = SelectSingleNodeOrException(xRoot, "Info/IdentificationString").InnerText;
				if (identificationString != set.IdentificationString)
					throw new Exception("Wrong IdentificationString detected: " + identificationString);

				// This step is best effort: a missing node, unparsable text or a failing cast
				// leaves SnIsEqual false. For example, "12345" in the file with a device value of
				// 12345 gives true.
				try
				{
					set.SnIsEqual = false;
					if (int.Parse(SelectSingleNodeOrException(xRoot, "Info/DeviceSerialNumber").InnerText) == (int)DirectAccess.GetValue(102, 1))
						set.SnIsEqual = true;
				}
				catch {}

				try
				{
		 
					set.IgnoreOnlyIfSnIsEqual = false;
					// bool.Parse accepts "True" or "False" in any case; other text leaves the flag
					// false.
					if (bool.Parse(SelectSingleNodeOrException(xRoot, "Info/IgnoreOnlyIfSnIsEqual").InnerText))
						set.IgnoreOnlyIfSnIsEqual = true;
				}
				catch { }

				//  call custom import functions
				foreach (var child in xmlChildren)
					if (child.RunImport(xRoot, set))
						isRuntimeException = true;
			}
			catch (Exception ex)
			{
				TraceLog.Error("Exception: {0}", ex.Message);
				isRuntimeException = true;
			}

			if (isRuntimeException)
				TraceLog.Warn("Some problems occurred during Config Import, please check Trace for details");

		}

		/// <summary>
		/// With the default message, a missing "Info/CompanyName" throws the text "Node
		/// 'Info/CompanyName' not found! ".
		/// </summary>
		private static XmlNode SelectSingleNodeOrException(XmlNode xNode, string xPath, string errorMessage = "")
		{
			var ret = xNode.SelectSingleNode(xPath);
			if (ret == null)
				throw new XmlException(string.Format("Node '{0}' not found! {1}", xPath, errorMessage));
			return ret;
		}
	}
}
