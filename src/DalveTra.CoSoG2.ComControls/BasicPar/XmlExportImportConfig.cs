using System.Collections.Generic;
using System.Linq;
using System.Xml;
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.ComControls.XmlExportImport;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    /// <summary>
    /// Writes the settings (every parameter control that is no monitor) into the settings XML as
    /// &lt;BasicPar&gt;&lt;Item ParName MeParID MeParInst&gt;value&lt;/Item&gt;, the value as the control's
    /// GetXmlExportString gives it, and on import hands each value back to its control as the new
    /// value; Write Config then sends it. Runs on the UI thread, as the controls do.
    /// </summary>
    internal class XmlExportImportConfig : XmlExportImportConfigBase
    {
        private List<BasicParBase> basicParItems;

        internal XmlExportImportConfig(SynchronizeSiblings syncSiblings)
        {
            this.basicParItems = syncSiblings.MainComControls.OfType<BasicParBase>().Where(p => !p.ParIsMonitor).ToList();
        }

        internal override bool RunExport(XmlNode xRoot, XSettings set)
        {
            var xNode = xRoot.OwnerDocument.CreateElement("BasicPar");

            foreach (var item in this.basicParItems)
            {
                var xElement = xRoot.OwnerDocument.CreateElement("Item");
                xElement.SetAttribute("ParName", item.ParName);
                xElement.SetAttribute("MeParID", item.MeParID.ToString());
                xElement.SetAttribute("MeParInst", item.MeParInst.ToString());
                xElement.InnerText = item.GetXmlExportString();
                xNode.AppendChild(xElement);
            }

            xRoot.AppendChild(xNode);
            return false;
        }

        internal override bool RunImport(XmlNode xRoot, XSettings set)
        {
            bool isProblem = false;
            var xNode = xRoot.SelectSingleNode("BasicPar") ?? throw new XmlException("Node 'BasicPar' not found!");

            foreach (var item in this.basicParItems.Where(p => !p.DoNotXmlImport))
            {
                if (item.XmlImportModeConfig == XmlImportMode.OnlyIfSnIsEqual && !set.SnIsEqual && !set.IgnoreOnlyIfSnIsEqual)
                {
                    TraceLog.Info("Parameter {0}; MeParID {1}.{2}: not imported, the file is of another device", item.ParName, item.MeParID, item.MeParInst);
                    continue;
                }

                var xItem = xNode.SelectSingleNode(string.Format("Item[@MeParID='{0}' and @MeParInst='{1}']", item.MeParID, item.MeParInst));
                if (xItem == null)
                {
                    if (!set.IgnoreMissingImportParameters)
                    {
                        TraceLog.Warn("Parameter {0}; MeParID {1}.{2} is missing in the file!", item.ParName, item.MeParID, item.MeParInst);
                        isProblem = true;
                    }
                    continue;
                }

                item.SetXmlImportString(xItem.InnerText);
            }

            return isProblem;
        }
    }
}
