/*
 * Maps one device status number to its display text, description, error flag and fill brush;
 * ToString gives "Number: Text".
 */
using System.Windows.Media;

namespace DalveTra.CoSoG2.ComControls.StatusDisplay {
   public class StatusDisplayItem {

      public int Number { get; set; }
      public string Text { get; set; }
      public string Description { get; set; }
      public bool IsErrorStatus { get; set; }
      public Brush FillBrush { get; set; }

      public override string ToString() {
         return string.Format("{0}: {1}", this.Number, this.Text);
      }
   }
}
