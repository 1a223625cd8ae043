/*
 * Names the four sides of a border: left, top, right and bottom.
 */
using System.Windows;

namespace DalveTra.WpfCore.Guide
{
    internal enum BorderSide
    {
        Left,
        Top,
        Right,
        Bottom
    }
}
