/*
 * Writes one StatusDisplay element to an XML settings export, with an Item for each status
 * control. Each Item carries ParName, MeParID and MeParInst, a Status child with the shown text,
 * and an Error child with the number and text. Import is not supported and throws.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using static DalveTra.CoSoG2.ComControls.XmlExportImportConfigBase;

namespace DalveTra.CoSoG2.ComControls.StatusDisplay {
   class XmlExportStatus : XmlExportImportConfigBase {

      private List<StatusDisplayControl> statusDisplayControls;

      internal XmlExportStatus(SynchronizeSiblings syncSiblings) {
         // Snapshot of the sibling controls taken when the exporter is built.
         this.statusDisplayControls = syncSiblings.MainComControls.OfType<StatusDisplayControl>().ToList();
      }

      internal override bool RunExport(XmlNode xRoot, XSettings set) {
#pragma warning disable CA1062 // Validate arguments of public methods
#pragma warning disable CS8602 // Dereference of a possibly null reference.
         // The element is created from the root's owner document and attached to the root only
         // after every Item is added.
         var xNode = xRoot.OwnerDocument.CreateElement("StatusDisplay");

         foreach(var item in this.statusDisplayControls) {
            var xElement = xRoot.OwnerDocument.CreateElement("Item");
            xElement.SetAttribute("ParName", item.ParName);
            xElement.SetAttribute("MeParID", item.MeParID.ToString());
            xElement.SetAttribute("MeParInst", item.MeParInst.ToString());

            var xSubElement = xRoot.OwnerDocument.CreateElement("Status");
            // StatusText and ErrorText are dependency properties, so the export must run on the
            // controls' UI thread.
            xSubElement.InnerText = item.StatusText;
            xElement.AppendChild(xSubElement);

            xSubElement = xRoot.OwnerDocument.CreateElement("Error");
            xSubElement.SetAttribute("Nr", item.ErrorNumber.ToString());
            xSubElement.InnerText = item.ErrorText;
            xElement.AppendChild(xSubElement);

            xNode.AppendChild(xElement);
         }

         xRoot.AppendChild(xNode);
#pragma warning restore CS8602 // Dereference of a possibly null reference.
#pragma warning restore CA1062 // Validate arguments of public methods
         return false;
      }

      internal override bool RunImport(XmlNode xRoot, XSettings set) {
         // Callers must not run import for this section, since it always throws.
         throw new System.NotSupportedException("StatusDisplay can not import settings.");
      }
   }
}
