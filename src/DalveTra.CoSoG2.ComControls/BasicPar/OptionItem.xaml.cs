/*
 * Holds one numbered option with its text and description, shown as "Number: Option", for example
 * "3: On".
 */
using System;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    public class OptionItem
    {
        public int Number { set; get; }
        public string Option { get; set; }
        public string Description { get; set; }

        public override string ToString()
        {
            return String.Format("{0}: {1}", Number, Option);
        }
    }

}
