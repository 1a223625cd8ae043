/*
 * Trims bytes from either end of a MemoryStream by copying its contents with ToArray, then
 * replacing the caller's reference with a new stream. The new stream holds the rest of the bytes,
 * and its position is left at the end.
 */
using System.IO;
using System.Linq;

namespace DalveTra.Core.StreamHelper
{
  public static class MemoryStreamHelper
  {
    public static void RemoveBytesFromStart(ref MemoryStream stream, int nrOfBytesToRemove)
    {
      // For example, 10 bytes with 3 removed from the start leave bytes 3 to 9, a length of 7.
      byte[] buffer = stream.ToArray();
      stream = new MemoryStream();
      stream.Write(buffer, nrOfBytesToRemove, buffer.Length - nrOfBytesToRemove);
    }

    public static void RemoveBytesFromEnd(ref MemoryStream stream, int nrOfBytesToRemove)
    {
      byte[] buffer = stream.ToArray();
      stream = new MemoryStream();
      stream.Write(buffer, 0, buffer.Length - nrOfBytesToRemove);
    }
  }
}
