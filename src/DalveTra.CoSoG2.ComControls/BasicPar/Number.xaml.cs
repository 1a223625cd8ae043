/*
 * A WPF editor control that shows one device parameter in a text box and formats and parses it
 * according to NumberStyle: plain or scaled numbers, engineering notation, hex, IPv4, Latin-1
 * text, a day/hour/minute duration or hex bytes. When the actual value arrives,
 * UpdateWithChangedActualValue formats it with DynamicToString and parses it back into
 * displayValue. It then resets ParNew to that actual value. Each edit goes through
 * TxtInput_TextChanged, which parses the text with StringToDynamicParse, compares it with
 * displayValue, clamps or truncates it into ParNew and updates the change icon. Controls bound to
 * the same parameter keep each other in step through UpdateValuesFromSibling, with
 * SuppressUpdateSiblings set so the updates it causes do not broadcast again. XML export and
 * import use the invariant culture for numeric styles; the text box uses the current culture.
 */
using DalveTra.Core.Diagnostics;
using System;
using System.Collections;
using System.Globalization;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static DalveTra.CoSoG2.ComControls.BasicPar.Number;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    /// <summary>
    /// Interaction logic for Number.xaml
    /// </summary>
    public partial class Number : BasicParBase
    {
        /// <summary>
        /// Parsed form of the text shown for the actual value; TxtInput_TextChanged compares new
        /// input against it by value, not against ParActual.
        /// </summary>
        private object? displayValue;
        /// <summary>
        /// Formatted text of the actual value, written back into the text box when the change icon
        /// is clicked.
        /// </summary>
        private string? originalDisplayText;

        /// <summary>
        /// Selects the branch taken in DynamicToString, StringToDynamicParse, GetRangeText and the
        /// XML export and import.
        /// </summary>
        public enum NumberStyles
        {
            Default,
            IPv4,
            Latin1,
            Engineering,
            Hexadecimal,
            SecToDHM,
            ByteArrayHex,
        }
        public Number()
        {
            // Text set while the XAML loads must not count as user input, because
            // TxtInput_TextChanged returns early while this flag is set.
            SuppressUserInputDetection = true;
            InitializeComponent();
            SuppressUserInputDetection = false;
            // SecToDHM text cannot be parsed back, because StringToDynamicParse returns 0 for it,
            // and it cannot be imported, so only read-only use works.
            if (NumberStyle == NumberStyles.SecToDHM && ParIsMonitor == false)
            {
                TraceLog.Warn("Parameter {0}; MeParID {1}.{2}: NumberStyles.SecToDHM is only supported for ParIsMonitor = true parameters.", ParName, MeParID, MeParInst);
            }
        }


        [System.ComponentModel.Category("CoSo Detail")]
        public int NrOfDecimals
        {
            // -1 formats with plain ToString; zero or more uses the "F" format, e.g. 2 shows 1.5
            // as "1.50" and 1.234 as "1.23".
            get { return Props.Get(-1); }
            set { Props.Set(value); }
        }

        [System.ComponentModel.Category("CoSo Detail")]
        public string ParUnit
        {
            get { return Props.Get(""); }
            set { Props.Set(value); }
        }

        /// <summary>
        /// This setting detemines how the number is shown in the view.
        /// Therfore this must be known at design time because directly 
        /// after endingn the write process the number will be read and
        /// displayed. Each read operation is only triggered by the user.
        /// As a result the number will be parsed from/to a string/number
        /// with respect to NumberStyles. 
        /// </summary>
        [System.ComponentModel.Category("CoSo Detail")]
        public NumberStyles NumberStyle
        {
            get { return Props.Get(NumberStyles.Default); }
            set { Props.Set(value); }
        }

        [System.ComponentModel.Category("CoSo Detail")]
        public double MultiplicationFactor
        {
            // 0.0 means no scaling; otherwise the shown value is raw times factor and typed text
            // is divided by it, e.g. factor 0.001 shows raw 1500 as "1.5" and turns typed "2" back
            // into 2000.
            get { return Props.Get(0.0); }
            set { Props.Set(value); }
        }

        [System.ComponentModel.Category("CoSo Detail")]
        public TextAlignment NumberTextAlignment
        {
            get { return Props.Get(TextAlignment.Right); }
            set { Props.Set(value); }
        }

        public Brush TextBackground
        {
            get { return (Brush)GetValue(TextBackgroundProperty); }
            set { SetValue(TextBackgroundProperty, value); }
        }

        static readonly DependencyProperty TextBackgroundProperty =
            DependencyProperty.Register(nameof(TextBackground), typeof(Brush), typeof(Number));


        public object GetTextValue()
        {
            return TxtInput.Text;
        }

        /// <summary>
        /// Setting Text raises TextChanged, so this value passes through the same parse, clamp and
        /// change-icon path as typed input; VerifyAccess throws off the UI thread.
        /// </summary>
        public void SetNewDynamicValue(object input)
        {
            Dispatcher.VerifyAccess();
            TxtInput.Text = DynamicToString(input);
        }

        public void SetActualDynamicValue(object input, bool forceUpdate)
        {
            SetActualValue(input, forceUpdate);
        }

        /// <summary>
        /// Default and Engineering export the scaled value in invariant culture without
        /// NrOfDecimals; Hexadecimal gives "0x" plus eight digits, e.g. 255 becomes "0x000000FF".
        /// </summary>
        public override string GetXmlExportString()
        {
            switch (NumberStyle)
            {
                case NumberStyles.Default:
                case NumberStyles.Engineering:
                    return DynamicToIntOrFloatStringInvariantCulture(ParNew);

                case NumberStyles.IPv4:
                    return Int32ToIPv4String(ParNew);

                case NumberStyles.Latin1:
                    return ParNew;

                case NumberStyles.Hexadecimal:
                    return string.Format("0x{0:X8}", ParNew);

                case NumberStyles.SecToDHM:
                    return ParNew.ToString();

                case NumberStyles.ByteArrayHex:
                    return ByteArrayToHexString(ParNew);

                default:
                    throw new NotSupportedException("Unknown Number style detected");
            }
        }

        /// <summary>
        /// Values are written into the text box so TextChanged parses and range-checks them as if
        /// typed. The result is true when the change icon then reports a difference from the actual
        /// value.
        /// </summary>
        public override bool SetXmlImportString(string newXmlValue)
        {
            switch (NumberStyle)
            {
                case NumberStyles.IPv4:
                case NumberStyles.Latin1:
                case NumberStyles.Hexadecimal:
                case NumberStyles.ByteArrayHex:
                    TxtInput.Text = newXmlValue;
                    break;

                case NumberStyles.Default:
                case NumberStyles.Engineering:
                    try
                    {
                        // The invariant-culture XML number is turned into a current-culture
                        // display string. E.g. with factor 1000, "2.5" becomes 0.0025, which
                        // DynamicToString multiplies back to show "2.5".
                        if (MultiplicationFactor == 0.0)
                        {
                            TxtInput.Text = DynamicToString(Convert.ChangeType(newXmlValue, ParActual.GetType(), CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            TxtInput.Text = DynamicToString((double)Convert.ChangeType(newXmlValue, typeof(double), CultureInfo.InvariantCulture) / MultiplicationFactor);
                        }
                    }
                    catch (Exception ex)
                    {
                        TraceLog.Warn("Parameter {0}; MeParID {1}.{2}; Value '{3}' culture conversion failed! Detail: {4}", ParName, MeParID, MeParInst, newXmlValue, ex.Message);
                        TraceLog.Verbose(ex.ToString());  
                        // On a conversion failure the raw XML text is used, and TextChanged then
                        // shows a parse error if it cannot read it either.
                        TxtInput.Text = newXmlValue;
                    }
                    break;

                case NumberStyles.SecToDHM:
                    TraceLog.Warn("Parameter {0}; MeParID {1}.{2}: Importing NumberStyles.SecToDHM is not supported", ParName, MeParID, MeParInst);
                    break;

                default:
                    throw new NotSupportedException("Unknown Number style detected");
            }

            // TextChanged has already run synchronously inside the Text assignment, so the icon
            // status reflects the imported value.
            ChangedIcon1.GetIconStatus(out bool isEqual, out string _);
            return !isEqual;
        }

        /// <summary>
        /// Two uppercase hex digits per byte with no separator, e.g. {0x0A, 0xFF} gives "0AFF"; an
        /// empty array gives "".
        /// </summary>
        static public string ByteArrayToHexString(byte[] byteArray)
        {
            StringBuilder hex = new StringBuilder(byteArray.Length * 2);
            foreach (byte b in byteArray)
                hex.Append(string.Format("{0:X2}", b));

            return hex.ToString();
        }

        /// <summary>
        /// The cast throws if the sibling is not a Number. The value cases skip the sender itself,
        /// and SuppressUpdateSiblings stops the changes made here from raising another sibling
        /// update.
        /// </summary>
        internal override void UpdateValuesFromSibling(ComControlBase sibling, UpdateSiblingsEventArgs e)
        {
            Dispatcher.VerifyAccess();
            var siblingNumber = (Number)sibling;

            SuppressUpdateSiblings = true;
            switch (e.Option)
            {
                case UpdateSiblingsEventArgs.Options.ActualValueChanged:
                    if (!ReferenceEquals(this,siblingNumber))
                    {
                        SetActualValue(siblingNumber.ParActual, true);
                    }
                    break;

                case UpdateSiblingsEventArgs.Options.UserInputChanged:
                    if (!ReferenceEquals(this, siblingNumber))
                    {
                        // This fires this control's TextChanged, which rebuilds its own ParNew and
                        // change icon from the copied text.
                        TxtInput.Text = siblingNumber.TxtInput.Text;
                    }
                    break;

                case UpdateSiblingsEventArgs.Options.MetaDataChanged:
                    this.MetaData = siblingNumber.MetaData;  
                    this.MeParTypeName = siblingNumber.MeParTypeName;  
                    // The range text depends on MetaData and must be rebuilt after the copy.
                    ValueRangeText      = GetRangeText();
                    break;

                case UpdateSiblingsEventArgs.Options.Initialize:
                    this.ParName        = sibling.ParName;
                    this.ParShortName   = sibling.ParShortName;
                    this.ParDescription = sibling.ParDescription;
                    break;
            }

            SuppressUpdateSiblings = false;
        }

        /// <summary>
        /// displayValue holds the value after a round trip through display formatting. With
        /// NrOfDecimals 2, actual 1.234 shows "1.23" and displayValue is 1.23, so retyping "1.23"
        /// counts as unchanged.
        /// </summary>
        protected override void UpdateWithChangedActualValue()
        {
            try
            {
                originalDisplayText = DynamicToString(ParActual);
                displayValue = StringToDynamicParse(originalDisplayText, ParActual.GetType());
                // Suppressed so that showing the actual value does not run change detection and
                // mark the parameter as edited.
                SuppressUserInputDetection = true;
                TxtInput.Text = this.originalDisplayText;
                SuppressUserInputDetection = false;
                ChangedIcon1.IconHide();
                ActualIsUnequalNew = false;
                // After a new actual value no edit is pending, so the value to write equals the
                // actual one.
                ParNew = ParActual;
                if (SuppressUpdateSiblings == false)
                {
                    OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.ActualValueChanged));
                }
            }
            catch (Exception ex)
            {
                // A formatting or parsing failure here only logs; fields set before the failure
                // keep their new values.
                TraceLog.Warn("crashed for '{0}'. MeParID {1}.{2}. Detail {3}", ParName, MeParID, MeParInst, ex.Message);
            }
        }

        void TxtInput_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (SuppressUserInputDetection)
            {
                return;
            }

            try
            {
                // Parses into the actual value's type for the numeric styles; invalid text throws
                // and lands in the catch below.
                var backConvert = StringToDynamicParse(TxtInput.Text,  ParActual.GetType());
                // Input equal to the displayed actual value clears the change state, even if the
                // text differs, such as "1.230" against "1.23". Values are compared by value, byte
                // arrays element by element.
                if (StructuralComparisons.StructuralEqualityComparer.Equals(backConvert, displayValue))
                {
                    ParNew = ParActual;
                    ActualIsUnequalNew = false;
                    ChangedIcon1.IconHide();
                }
                else
                {
                    // Latin-1 text keeps at most MaxNrOfElements - 1 characters. E.g. with
                    // MaxNrOfElements 9, a 10-character entry is stored as its first 8 and flagged
                    // as too long.
                    if (NumberStyle == NumberStyles.Latin1)
                    {
                        var parNew = backConvert.ToString();

                        if (parNew.Length > (MetaData.MaxNrOfElements - 1))
                        {
                            ParNew = parNew.Substring(0, MetaData.MaxNrOfElements - 1);
                            ActualIsUnequalNew = true;
                            if (DirectAccess.IsConnected())
                            {
                                ChangedIcon1.IconShowErrorText("The entered Value is too long.", ValueRangeText);
                            }
                        }
                        else
                        {
                            ParNew = parNew;
                            ActualIsUnequalNew = true;
                            if (DirectAccess.IsConnected())
                            {
                                ChangedIcon1.IconShowChanged(DynamicToString(ParNew), DynamicToString(ParActual));
                            }
                        }
                    }
                    else if(NumberStyle == NumberStyles.ByteArrayHex)
                    {
                        // Byte arrays have no range or length check here.
                        ParNew = backConvert;
                        ActualIsUnequalNew = true;
                        if (DirectAccess.IsConnected())
                        {
                            ChangedIcon1.IconShowChanged(DynamicToString(ParNew), DynamicToString(ParActual));
                        }
                    }
                    else
                    {
                        // Out-of-range numbers are clamped: ParNew becomes Max or Min while the
                        // text box keeps the typed text and the error is shown.
                        if (backConvert > MetaData.Max)
                        {
                            ParNew = MetaData.Max;
                            ActualIsUnequalNew = true;
                            if (DirectAccess.IsConnected())
                            {
                                ChangedIcon1.IconShowErrorText("The entered Value is too high.", ValueRangeText);
                            }
                        }
                        else if (backConvert < MetaData.Min)
                        {
                            ParNew = MetaData.Min;
                            ActualIsUnequalNew = true;
                            if (DirectAccess.IsConnected())
                            {
                                ChangedIcon1.IconShowErrorText("The entered Value is too low.", ValueRangeText);
                            }
                        }
                        else
                        {
                            ParNew = backConvert;
                            ActualIsUnequalNew = true;
                            if (DirectAccess.IsConnected())
                            {
                                ChangedIcon1.IconShowChanged(DynamicToString(ParNew), DynamicToString(ParActual));
                            }
                        }
                    }
                }
            }
            catch(Exception)
            {
                // Unparsable input reverts ParNew to the actual value and clears the changed flag.
                ParNew = ParActual;
                ActualIsUnequalNew = false;
                if (DirectAccess.IsConnected())
                {
                    ChangedIcon1.IconShowErrorText("Can not parse your input.", ValueRangeText);
                }
            }

            // The input text is forwarded to siblings even when it could not be parsed.
            if (SuppressUpdateSiblings == false)
            {
                OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.UserInputChanged));
            }
        }

        /// <summary>
        /// Restoring the original text makes TextChanged match displayValue, which clears the
        /// changed state and hides the icon.
        /// </summary>
        void ChangedIcon1Clicked(object? sender, EventArgs e)
        {
            TxtInput.Text = originalDisplayText;
        }

        void TxtInput_MouseEnterLeave(object sender, MouseEventArgs e)
        {
            PopUpToolTipInfo.OpenPopUp(TxtInput);
        }

        /// <summary>
        /// Dispatch on a dynamic value: the runtime type must fit the chosen branch, e.g. SecToDHM
        /// needs a value convertible to int.
        /// </summary>
        string DynamicToString(dynamic value)
        {
            switch (NumberStyle)
            {
                case NumberStyles.Default:
                    return DynamicToIntOrFloatString(value);

                case NumberStyles.IPv4:
                    return Int32ToIPv4String(value);

                case NumberStyles.Latin1:
                    return value;

                case NumberStyles.Engineering:
                    if (MultiplicationFactor != 0.0)
                    {
                        return DalveTra.WpfCore.ValueConverter.EngineeringNumberFormatConverter.Format(value * MultiplicationFactor);
                    }
                    else
                    {
                        return DalveTra.WpfCore.ValueConverter.EngineeringNumberFormatConverter.Format(value);
                    }

                case NumberStyles.Hexadecimal:
                    // Negative ints show their two's-complement bits, e.g. -1 becomes
                    // "0xFFFFFFFF".
                    return string.Format("0x{0:X8}", value);

                case NumberStyles.SecToDHM:
                    return Int32ToSecToDHM(value);

                case NumberStyles.ByteArrayHex:
                    return ByteArrayToHexString(value);

                default:
                    throw new NotSupportedException("Unknown Number style detected");
            }
        }

        /// <summary>
        /// Inverse of DynamicToString. Default parses in the current culture, and with a factor
        /// divides before converting to t. E.g. factor 0.1 turns "2.5" into 25.0 and then 25 for an
        /// int parameter.
        /// </summary>
        dynamic StringToDynamicParse(string stringValue, Type t)
        {
            switch (NumberStyle)
            {
                case NumberStyles.Default:
                    if (MultiplicationFactor != 0.0)
                    {
                        return Convert.ChangeType(double.Parse(stringValue) / MultiplicationFactor, t);
                    }
                    else
                    {
                        return Convert.ChangeType(stringValue, t);
                    }

                case NumberStyles.IPv4:
                    return IPv4StringToInt32(stringValue);

                case NumberStyles.Latin1:
                    return stringValue;

                case NumberStyles.Engineering:
                    if (MultiplicationFactor != 0.0)
                    {
                        return Convert.ChangeType(WpfCore.ValueConverter.EngineeringNumberFormatConverter.Parse(stringValue,null) / MultiplicationFactor, t);
                    }
                    return Convert.ChangeType(WpfCore.ValueConverter.EngineeringNumberFormatConverter.Parse(stringValue,null), t);

                case NumberStyles.Hexadecimal:
                    // Convert.ToInt32 with base 16 accepts the "0x" prefix DynamicToString writes
                    // and returns an int whatever t is.
                    return Convert.ToInt32(stringValue, 16);

                case NumberStyles.SecToDHM: // not supported here, only in monitorics
                    return 0;

                case NumberStyles.ByteArrayHex:
                    return HexStringToByteArray(stringValue);

                default:
                    throw new NotSupportedException("Unknown Number style detected");
            }
        }

        /// <summary>
        /// Builds the allowed range shown with error and tooltip text, using the same formatting as
        /// the input.
        /// </summary>
        private string GetRangeText()
        {
            switch (NumberStyle)
            {
                case NumberStyles.Default:
                    // Shown as the input is typed: scaled by MultiplicationFactor.
                    return string.Format("{0} ... {1}", DynamicToString(MetaData.Min), DynamicToString(MetaData.Max));
                case NumberStyles.IPv4:
                    return "0.0.0.0 ... 255.255.255.255";

                case NumberStyles.Latin1:
                    return $"Up to {MetaData.MaxNrOfElements - 1} Latin 1 characters.";

                case NumberStyles.Engineering:
                    return string.Format("{0} ... {1}", DynamicToString(MetaData.Min), DynamicToString(MetaData.Max));

                case NumberStyles.Hexadecimal:
                    return GetHexRangeString(MetaData);

                case NumberStyles.SecToDHM:
                    return "";
                
                case NumberStyles.ByteArrayHex:
                    return "";
                
                default:
                    throw new NotSupportedException("Unknown Number style detected");
            }
        }

        private string GetHexRangeString(DalveTra.LanreLio.Core.LanreLioG2Cmd.ParMetaData metaData)
        {
            // Without this case the full int range would print as "0x80000000 ... 0x7FFFFFFF",
            // because int.MinValue formats as 0x80000000.
            if (metaData.Min == int.MinValue && metaData.Max == int.MaxValue)
            {
                return string.Format("0x00000000 ... 0xFFFFFFFF");
            }
            else
            {
                return string.Format("0x{0:X8} ... 0x{1:X8}", metaData.Min, metaData.Max);
            }
        }

        /// <summary>
        /// An int with decimals and no factor logs an error and returns null. A factor turns an int
        /// into a double before formatting. E.g. NrOfDecimals 1 and factor 0.5 turn 3 into "1.5".
        /// </summary>
        string DynamicToIntOrFloatString(dynamic input)
        {
            if (input is int && NrOfDecimals > 0 && MultiplicationFactor == 0.0)
            {
                TraceLog.Error("For int parameter NrOfDecimals must be -1!, MeParID: {0}.{1}", MeParID, MeParInst);
                return null;
            }
            if (MultiplicationFactor != 0.0)
            {
                input *= MultiplicationFactor;
            }

            return NrOfDecimals < 0 ? input.ToString() : input.ToString("F" + NrOfDecimals);
        }

        /// <summary>
        /// The export form: scaled, in invariant culture, and with NrOfDecimals ignored; null input
        /// gives null.
        /// </summary>
        string DynamicToIntOrFloatStringInvariantCulture(dynamic input)
        {
            if (MultiplicationFactor != 0.0)
            {
                input *= MultiplicationFactor;
            }

            return input?.ToString(CultureInfo.InvariantCulture);
        }

        private int IPv4StringToInt32(string ipString)
        {
            IPAddress ip = IPAddress.Parse(ipString);
            byte[] bytes = ip.GetAddressBytes();
            if (bytes.Length != 4)
            {
                throw new FormatException("No valid IP Detected!");
            }
            return BitConverter.ToInt32(bytes);
        }

        /// <summary>
        /// Non-int values log an error and return null instead of an address.
        /// </summary>
        private string Int32ToIPv4String(dynamic input)
        {
            if (input is not int)
            {
                TraceLog.Error("Only INT32 is allowed for IP Number style!, MeParID: {0}.{1}", MeParID, MeParInst);
                return null;
            }
            byte[] bytes = BitConverter.GetBytes((int)input);
            return string.Format("{0}.{1}.{2}.{3}", bytes[0], bytes[1], bytes[2], bytes[3]);
        }

        /// <summary>
        /// Splits seconds into days, hours and minutes and drops the leftover seconds, e.g. 90061
        /// gives 1 day, 1 hour and 1 minute, shown as "1d.01:01".
        /// </summary>
        private string Int32ToSecToDHM(int input)
        {
            var dayFactor = 86400;
            var days = input / dayFactor;
            input = input - days * dayFactor;

            var hourFactor = 3600;
            var hours = input / hourFactor;
            input = input - hours * hourFactor;

            var minutes = input / 60;

            return string.Format("{0}d.{1:D2}:{2:D2}", days, hours, minutes);
        }

        /// <summary>
        /// Odd length throws. Each character pair is read as one base-16 byte, e.g. "0AFF" gives
        /// {0x0A, 0xFF}, and any bad digit is rethrown as FormatException; empty text gives an
        /// empty array.
        /// </summary>
        private byte[] HexStringToByteArray(string stringValue)
        {
            if (stringValue.Length % 2 != 0)
            {
                throw new FormatException("Always a multiple of two hex chars are required");
            }

            var output = new byte[stringValue.Length / 2];
            try
            {
                for(int i =0;i< stringValue.Length / 2;i++)
                {
                    output[i] = (byte)Convert.ToInt32(stringValue.Substring(i*2,2), 16);
                }
            }
            catch
            {
                throw new FormatException("Can not convert the HEX string to a byte array");
            }

            return output;
        }
    }
}
