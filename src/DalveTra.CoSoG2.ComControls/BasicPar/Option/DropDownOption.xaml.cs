using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DalveTra.Core.Diagnostics;
using DalveTra.CoSoG2.MiscControls;

namespace DalveTra.CoSoG2.ComControls.BasicPar.Option;

/// <summary>
///     Interaction logic for DropDownOption.xaml
/// </summary>
public partial class DropDownOption
{
    /// <summary>
    /// Index of the option that matches the last value read from the device, or -1 when no option
    /// matches; restore goes back to it.
    /// </summary>
    private int actualSelectedIndex;


    //############################################################
    // The parameter handling
    //############################################################


    public DropDownOption()
    {
        InitializeComponent();
    }
    /// <summary>
    ///     Must be updated in inherited classes according with options.
    /// </summary>
    protected override void UpdateWithChangedActualValue()
    {
        if (ParActual is not int)
        {
            TraceLog.Error("DropDownOption can only handle INT32 values! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
            return;
        }

        OptionItem? foundItem;
        // Setting the selection below raises SelectionChanged, which must not count as user input
        // or mark the value as changed.
        SuppressUserInputDetection = true;
        
        // When several options share the same number, the last one wins.
        foundItem = OptionItems.Where(p => p.Number == ParActual).LastOrDefault();
        if (foundItem != null)
        {
            UserSelectedIndex.Value  = OptionItems.IndexOf(foundItem);
            UserSelectedNumber.Value = foundItem.Number;
            ActualIsUnequalNew       = false;
            ParNew                   = ParActual;
            ChangedIcon1.IconHide();
        }
        else
        {
            // No option matches, so the combo is cleared and the error icon stays until the user
            // picks a valid item.
            UserSelectedIndex.Value  = -1;
            UserSelectedNumber.Value = null;

            TraceLog.Warn("No Item found for Number {0}! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
            IconShowErrorText();
        }

        actualSelectedIndex      = UserSelectedIndex.Value;
        MonitorText.Text         = GetActualOptionText();
        SuppressUserInputDetection = false;
        
        if (!SuppressUpdateSiblings)
        {
            OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.ActualValueChanged));
        }
    }

    /// <summary>
    ///     actualSelectedIndex contains the value of the last synchronization with the device.
    ///     Calling this function the old state is created.
    /// </summary>
    private void ChangedIcon1Clicked(object? sender, EventArgs e)
    {
        UserSelectedIndex.Value   = actualSelectedIndex;
        // Restoring -1 clears the selection (SelectionChanged hides the icon), so the error text has to be shown again.
        if (actualSelectedIndex == -1) //Necessary in the case of a wrong value
        {
            IconShowErrorText(); // Shows the error icon again, if the user used it for changing the actual value.
        }
        // For example, restoring index 2 also sets the number of OptionItems[2]; -1 gives null.
        UserSelectedNumber.Value  = actualSelectedIndex >= 0 ? OptionItems[actualSelectedIndex].Number : null;
    }

    private void Combo1_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Passive parameters only copy the pick into ParNew, with no change tracking, icon or
        // sibling update.
        if (ParIsPassive)
        {
            // -1 comes when the device value has no item: nothing is picked then.
            if (UserSelectedIndex.Value >= 0)
            {
                ParNew                   = OptionItems[UserSelectedIndex.Value].Number;
                UserSelectedNumber.Value = OptionItems[UserSelectedIndex.Value].Number;
            }
            return;
        }

        if (SuppressUserInputDetection)
        {
            return;
        }

        // -1 comes back from the icon click when the device value has no item.
        UserSelectedNumber.Value = UserSelectedIndex.Value >= 0 ? OptionItems[UserSelectedIndex.Value].Number : null;
        if (UserSelectedIndex.Value != actualSelectedIndex)
        {
            ParNew = OptionItems[UserSelectedIndex.Value].Number;
            ActualIsUnequalNew = true;
            // The changed icon is only shown while a device connection exists.
            if (DirectAccess.IsConnected())
            {
                ChangedIcon1.IconShowChanged(OptionItems[UserSelectedIndex.Value].Option, GetActualOptionText());
            }
        }
        else
        {
            // Going back to the synced index drops the pending change.
            ParNew = ParActual;
            ActualIsUnequalNew = false;
            ChangedIcon1.IconHide();
        }
        if (!SuppressUpdateSiblings)
        {
            OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.UserInputChanged));
        }
    }
    //############################################################
    // Various functions
    //############################################################
    private void IconShowErrorText()
    {
        ChangedIcon1.IconShowErrorText(string.Format("No Item found for Number {0}! \n\nPlease select another setting or load default values!", ParActual), ValueRangeText);
    }
    private void Combo1_MouseEnterLeave(object? sender, MouseEventArgs e)
    {
        PopUpToolTipInfo.OpenPopUp(Combo1);
    }

    private void MonitorText_MouseEnterLeave(object sender, MouseEventArgs e)
    {
        PopUpToolTipInfo.OpenPopUp(MonitorText);
    }



}
