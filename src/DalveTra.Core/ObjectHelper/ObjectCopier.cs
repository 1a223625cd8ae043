using System.IO;
using System.Runtime.Serialization;

namespace DalveTra.Core.ObjectHelper
{
  /// <summary>
  /// Copies an object graph by serializing and deserializing it, so the copy shares no reference
  /// with the source. The type must be serializable ([Serializable] or [DataContract]).
  /// </summary>
  public static class ObjectCopier
  {
    public static T DeepCopy<T>(T source)
    {
      if (source == null)
        return default;

      var serializer = new DataContractSerializer(typeof(T));
      using (var stream = new MemoryStream())
      {
        serializer.WriteObject(stream, source);
        stream.Position = 0;
        return (T)serializer.ReadObject(stream);
      }
    }
  }
}
