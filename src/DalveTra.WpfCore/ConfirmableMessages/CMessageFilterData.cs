/*
 * XML root of the filter file: the list of stored confirmations.
 */
using System.Collections.Generic;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    public class CMessageFilterData
    {
        public List<CMessageViewModel> CMessages { get; set; } = new List<CMessageViewModel>();
    }
}
