/*
 * One confirmable message, as shown in the message window and as stored in the filter XML file.
 * Source, Message and Level are the fields matched against stored entries, and the four
 * confirmation fields are copied to or from them. IsSelected and ToolTipText are XmlIgnore'd, so
 * they exist only for display.
 */
using DalveTra.Core.PropHelper;
using System;
using System.ComponentModel;
using System.Xml.Serialization;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    public class CMessageViewModel : INotifyPropertyChanged
    {
        protected NotifyProperty Props;
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        /// <summary>
        /// XmlSerializer builds stored entries through this parameterless constructor, so Props is
        /// ready before any property is set.
        /// </summary>
        public CMessageViewModel()
        {
            Props = new NotifyProperty(this);
        }

        /// <summary>
        /// Internal, so XmlSerializer neither writes nor reads it.
        /// </summary>
        internal int RunIndex { get; set; }

        public string Source { get => Props.Get("", nameof(Source)); set => Props.Set(value, nameof(Source)); }
        public string Message { get => Props.Get("", nameof(Message)); set => Props.Set(value, nameof(Message)); }

        public bool IsConfirmed { get => Props.Get(false, nameof(IsConfirmed)); set => Props.Set(value, nameof(IsConfirmed)); }
        public DateTime ConfirmDateTime { get => Props.Get(DateTime.MinValue, nameof(ConfirmDateTime)); set => Props.Set(value, nameof(ConfirmDateTime)); }
        public string ConfirmOpratorName { get => Props.Get("", nameof(ConfirmOpratorName)); set => Props.Set(value, nameof(ConfirmOpratorName)); }
        public string ConfirmReason { get => Props.Get("", nameof(ConfirmReason)); set => Props.Set(value, nameof(ConfirmReason)); }
        public CMessageLevel Level { get => Props.Get(CMessageLevel.Info, nameof(Level)); set => Props.Set(value, nameof(Level)); }

        /// <summary>
        /// Nullable so that a three-state checkbox can bind to it; the default is false.
        /// </summary>
        [XmlIgnore]
        public bool? IsSelected { get => Props.Get(false, nameof(IsSelected)); set => Props.Set(value, nameof(IsSelected)); }
        [XmlIgnore]
        public string ToolTipText { get => Props.Get("", nameof(ToolTipText)); set => Props.Set(value, nameof(ToolTipText)); }
    }
}
