using DalveTra.CoSoG2.MiscControls;
using System;
using System.Linq;
using System.Windows.Controls;
using DalveTra.Core.Diagnostics;

namespace DalveTra.CoSoG2.ComControls.BasicPar
{
    /// <summary>
    /// Interaction logic for DropDownOption.xaml
    /// </summary>
    public partial class DropDownOption : OptionBase
    {
        /// <summary>
        /// Index of the item matching ParActual, or -1 when none matched; it is the baseline that
        /// SelectionChanged compares against.
        /// </summary>
        private int actualSelectedIndex;
        public DropDownOption()
        {
            InitializeComponent();
        }

        protected override void UpdateWithChangedActualValue()
        {
            // Non-int values are logged and ignored, so the selection and the recorded index stay
            // unchanged.
            if (ParActual.GetType() != typeof(int))
            {
                TraceLog.Error(typeof(TraceLog), "Source Switch can only handle INT32 values! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
                return;
            }
            // Any SelectionChanged raised while the index is set below returns early instead of
            // being taken as a user edit.
            SuppressUserInputDetection = true;
            // With duplicate Numbers, the last match wins: for items numbered 1, 2, 2 and
            // ParActual 2, index 2 is selected.
            var found = OptionItems.Where(p => p.Number == ParActual).LastOrDefault();
            if (found != null)
            {
                UserSelectedIndex.Value = OptionItems.IndexOf(found);
                ActualIsUnequalNew = false;
                ParNew = ParActual;
                ChangedIcon1.IconHide();
            }
            else
            {
                UserSelectedIndex.Value = -1;
                TraceLog.Warn(typeof(TraceLog),"No Item found for Number {0}! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
                IconShowErrorText();
            }
            // Recorded after both branches, so -1 is stored when no item matched.
            actualSelectedIndex = UserSelectedIndex.Value;
            SuppressUserInputDetection = false;

            if (!SuppressUpdateSiblings)
            {
                OnRiseUpdateSiblings(new ComControlBase.UpdateSiblingsEventArgs(ComControlBase.UpdateSiblingsEventArgs.Options.ActualValueChanged));
            }
        }

        private void ChangedIcon1Clicked(object sender, EventArgs e)
        {
            // -1 means the device value has no item, so resetting leaves the list empty and the
            // error must be shown again, after SelectionChanged has hidden the icon.
            UserSelectedIndex.Value = actualSelectedIndex;
            // A drop-down control that keeps a device's actual integer value and the user's
            // pending choice in step. When the actual value changes, UpdateWithChangedActualValue
            // finds the matching option item, selects it while user-input handling is suppressed,
            // and records that index. If no item matches, it clears the selection and shows an
            // error. Combo1_SelectionChanged compares the user's choice with the recorded index to
            // set ParNew and the changed icon, and clicking the icon restores that index.
            if(actualSelectedIndex == -1)
            {
                IconShowErrorText();
            }
        }

        private void Combo1_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(SuppressUserInputDetection)  //Test because of sibling event
            {
                return;
            }
            if(UserSelectedIndex.Value != actualSelectedIndex)
            {
                ParNew = OptionItems[UserSelectedIndex.Value].Number;
                ActualIsUnequalNew = true;
                ChangedIcon1.IconShowChanged(OptionItems[UserSelectedIndex.Value].Option, GetActualOptionText());
            }
            else
            {
                // Choosing the actual item again drops the pending change.
                ParNew = ParActual;
                ActualIsUnequalNew = false;
                ChangedIcon1.IconHide();
            }
            if (!SuppressUpdateSiblings)
            {
                OnRiseUpdateSiblings(new ComControlBase.UpdateSiblingsEventArgs(ComControlBase.UpdateSiblingsEventArgs.Options.UserInputChanged));
            }
        }

        private void IconShowErrorText()
        {
            ChangedIcon1.IconShowErrorText($"No Item found for Number {ParActual}! \n\nPlease select another setting or load default values!", ValueRangeText);
        }
    }
}
