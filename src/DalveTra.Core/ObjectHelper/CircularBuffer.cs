/*
 * Stores items in a fixed array used as a ring. start is the slot of the oldest item and Size
 * counts filled slots, so logical index i is at (start + i) modulo capacity. When the array is
 * full, the next push moves start forward instead of increasing Size.
 */
using System;
using System.Collections.Generic;

namespace DalveTra.Core.ObjectHelper
{
  /// <summary>
  /// Fixed-capacity FIFO ring. PushBack at the back, PopFront at the front; index 0 is the oldest
  /// element. When full, PushBack overwrites the oldest element.
  /// </summary>
  public class CircularBuffer<T>
  {
    private readonly T[] items;
    private int start;

    public CircularBuffer(int capacity)
    {
      if (capacity < 1)
        throw new ArgumentOutOfRangeException(nameof(capacity));
      items = new T[capacity];
    }

    public int Size { get; private set; }
    public bool IsEmpty => Size == 0;

    public T this[int index]
    {
      get
      {
        if (index < 0 || index >= Size)
          throw new IndexOutOfRangeException($"Index {index} is outside the {Size} buffered elements.");
        return items[(start + index) % items.Length];
      }
    }

    public void PushBack(T item)
    {
      // Example: capacity 3, start 1, Size 3. The write goes to slot (1 + 3) % 3 = 1, the oldest
      // item, and start then becomes 2.
      items[(start + Size) % items.Length] = item;
      if (Size == items.Length)
        start = (start + 1) % items.Length;
      else
        Size++;
    }

    public void PushBack(IEnumerable<T> newItems)
    {
      foreach (var item in newItems)
        PushBack(item);
    }

    public void PopFront()
    {
      PopFront(1);
    }

    public void PopFront(int count)
    {
      if (count < 0 || count > Size)
        throw new ArgumentOutOfRangeException(nameof(count));
      for (int i = 0; i < count; i++)
      {
        // Resets the freed slot to default so the buffer holds no reference to a removed item.
        items[start] = default;
        start = (start + 1) % items.Length;
      }
      Size -= count;
    }
  }
}
