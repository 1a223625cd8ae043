using DalveTra.Core.Diagnostics;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace DalveTra.Core.StartupHelper
{
  /// <summary>
  /// This class provides a generic helper to save and load xml, that is seriazable by the DataContractSerializer
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class XmlSettingManager<T>
  {
    private readonly string filePath;

    public XmlSettingManager(string filePath)
    {
      this.filePath = filePath;
    }

    /// <summary>
    /// Saves the typed setting to the file path specified
    /// </summary>
    /// <param name="obj"></param>
    public void SaveXml(T obj)
    {
      // A null value throws before the file is touched.
      if (obj == null)
        throw new ArgumentException();

      var settings = new XmlWriterSettings()
      {
        Indent = true,
        Encoding = new UTF8Encoding(false)
      };

      try {
        using (var writer = XmlWriter.Create(filePath, settings)) {
          var dataContractSerializer = new DataContractSerializer(typeof(T));
          dataContractSerializer.WriteObject(writer, obj);
          writer.Flush();
        }
      }
      catch (IOException ex) {
        TraceLog.Error("XmlSettingManager could not write the file " + filePath + ": " + ex.Message);
      }
    }

    /// <summary>
    /// Tries to load the specified xml generic type from the specified file name.
    /// Once loaded, the type is validated using the <see cref="DataContractSerializer">DataContractSerializer.ReadObject</see>.
    /// </summary>
    /// <returns></returns>
    public T LoadXml()
    {
      using (XmlReader r = XmlReader.Create(filePath)) {
        // The flag asks ReadObject to verify the root element name. A missing or invalid file
        // throws to the caller.
        return (T)new DataContractSerializer(typeof(T)).ReadObject(r, true);
      }
    }
  }
}
