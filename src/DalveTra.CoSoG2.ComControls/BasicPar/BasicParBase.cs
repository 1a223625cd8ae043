using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using DalveTra.Core.Threading;
using DalveTra.LanreLio.Core;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    /// <summary>
    /// When ComInterface reads a parameter: Default becomes Cyclic for monitors and Once for the
    /// rest; Once is read at connect and on TriggerReadConfig, Cyclic and Always every cycle
    /// (LogHandler records the Always numbers).
    /// </summary>
    public enum ParUpdatePolicy
    {
        Default,
        Once,
        Cyclic,
        Always
    }

    /// <summary>
    /// A control of one device parameter: the value read from the device (actual), the value the
    /// user entered (new) and the parameter's metadata. ComInterface reads and writes it.
    /// </summary>
    public class BasicParBase : ComControlBase
    {
        /// <summary>
        /// Triggered to write every changed parameter; ComInterface's thread waits for it.
        /// </summary>
        public static readonly IdleTriggeredRunningEvent WriteConfig = new IdleTriggeredRunningEvent();

        public static void WriteConfigTrigger()
        {
            WriteConfig.Trigger();
        }

        [Category("CoSo General")]
        public ParUpdatePolicy UpdatePolicy
        {
            get { return Props.Get(ParUpdatePolicy.Default); }
            set { Props.Set(value); }
        }

        /// <summary>
        /// A monitor is only read, never written.
        /// </summary>
        [Category("CoSo General")]
        public bool ParIsMonitor
        {
            get { return Props.Get(false); }
            set { Props.Set(value); }
        }

        [Category("CoSo General")]
        public bool DoNotXmlImport { get; set; }

        public Visibility ShowInGraphVisibility
        {
            get { return Props.Get(Visibility.Visible); }
            set { Props.Set(value); }
        }

        /// <summary>
        /// The device does not know the parameter (server error 5): it is neither read nor written.
        /// </summary>
        public bool MetaDataCouldNotBeLoaded { get; set; }

        public LanreLioG2Cmd.ParMetaData MetaData { get; set; }

        public string MeParTypeName
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }

        public string ValueRangeText
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }

        public dynamic ParActual { get; private set; }

        public dynamic ParNew { get; set; }

        /// <summary>
        /// The user's value differs from the device's: the next WriteConfig writes it.
        /// </summary>
        public bool ActualIsUnequalNew { get; set; }

        /// <summary>
        /// Takes the value read from the device. Only a changed value reaches the display, so a
        /// value polled again and again leaves the user's input alone; forceUpdate (after a write,
        /// from a sibling, with new metadata) shows it in any case.
        /// </summary>
        public void SetActualValue(dynamic value, bool forceUpdate)
        {
            if (!forceUpdate && Equals((object)ParActual, (object)value))
                return;

            ParActual = value;
            UpdateWithChangedActualValue();
        }

        /// <summary>
        /// Takes the metadata read at connect and hands it to the siblings, which build their range
        /// text from it; its value (?VM brings it for one element, GetBigData for strings and byte
        /// arrays) becomes the actual value.
        /// </summary>
        public void SetMetaData(LanreLioG2Cmd.ParMetaData metaData)
        {
            MetaData = metaData;
            MeParTypeName = metaData.Type.ToString();
            OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.MetaDataChanged));
            SetActualValue(metaData.Value, true);
        }

        /// <summary>
        /// Shows a new actual value; controls override it. Here the new value follows the actual one.
        /// </summary>
        protected virtual void UpdateWithChangedActualValue()
        {
            ParNew = ParActual;
            ActualIsUnequalNew = false;
        }

        public dynamic GetActualValue()
        {
            return ParActual;
        }

        /// <summary>
        /// The new value as the settings XML holds it.
        /// </summary>
        public virtual string GetXmlExportString()
        {
            return Convert.ToString((object)ParNew, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes a value from the settings XML as the new value.
        /// </summary>
        /// <returns>True when it differs from the actual value.</returns>
        public virtual bool SetXmlImportString(string newXmlValue)
        {
            ParNew = Convert.ChangeType(newXmlValue, ((object)ParActual).GetType(), CultureInfo.InvariantCulture);
            ActualIsUnequalNew = !Equals((object)ParNew, (object)ParActual);
            return ActualIsUnequalNew;
        }

        /// <summary>
        /// The value that the settings log and the data logger record; may be called from any thread.
        /// </summary>
        public virtual object GetSettingsLoggerValue()
        {
            return ParActual;
        }

        /// <summary>
        /// Enter in a parameter control writes the changed parameters to the device.
        /// </summary>
        protected void WriteConfigRequest_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                WriteConfigTrigger();
        }
    }
}
