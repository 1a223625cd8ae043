/*
 * Event data that holds lock descriptors in a list that starts empty.
 */
using System;
using System.Collections.Generic;


namespace DalveTra.CoSoG2.CustLock
{
    public class OnApplyLocksEventArgs : EventArgs
    {
        public List<CustLockBase> Locks = new List<CustLockBase>();
    }
}
