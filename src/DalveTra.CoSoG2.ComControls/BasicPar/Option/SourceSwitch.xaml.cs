/*
 * Shows an integer parameter as radio buttons, one per OptionItems entry, and tracks whether the
 * user's pick differs from the actual value. Each button is bound to an indexed
 * PropObservable<bool?> in SelectedRadioButtons. Turning one on clears the rest and, unless
 * suppressed, records a user change. UpdateWithChangedActualValue selects the option matching
 * ParActual while user-input detection is off. Clicking the changed icon returns the selection to
 * that option.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using DalveTra.Core.PropHelper;
using DalveTra.Core.Diagnostics;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace DalveTra.CoSoG2.ComControls.BasicPar.Option
{
  /// <summary>
  /// SourceSwitch.xaml の相互作用ロジック
  /// </summary>
  public partial class SourceSwitch : OptionBase
  {
    /// <summary>
    /// Index of the option matching ParActual, or -1 when none matches; user picks are compared
    /// with it, and an icon click restores it.
    /// </summary>
    int actualSelectedIndex;
    public ObservableCollection<PropObservable<Boolean?>> SelectedRadioButtons { get; set; }

    public SourceSwitch()
    {
      SelectedRadioButtons = new ObservableCollection<PropObservable<bool?>>();
      InitializeComponent();

      ItemControl1.Uid = Guid.NewGuid().ToString();

      OptionItems.CollectionChanged += OptionItems_CollectionChanged;
      // A replaced collection needs the handler again, and the button states are rebuilt at once
      // for its items.
      OptionItemsReplaced += () => { OptionItems.CollectionChanged += OptionItems_CollectionChanged; OptionItems_CollectionChanged(null, null); };
      UserSelectedIndex.PropertyChanged += UserSelectedIndex_PropertyChanged;
    }
    protected override void UpdateWithChangedActualValue()
    {
      if (ParActual.GetType() != typeof(int))
      {
        TraceLog.Error("Source Switch can only handle INT32 values! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
        return;
      }

      // Selecting the option below turns its button on, which would otherwise be taken as user
      // input.
      SuppressUserInputDetection = true;
      // With duplicate Numbers the last entry wins: for Numbers 5, 7, 5 and ParActual 5 the index
      // is 2.
      var foundItem = OptionItems.Where(p => p.Number == ParActual).LastOrDefault();

      if (foundItem != null)
      {
        UserSelectedIndex.Value = OptionItems.IndexOf(foundItem);
        ActualIsUnequalNew = false;
        ParNew = ParActual;
        ChangedIcon1.IconHide();
      }
      else
      {
        UserSelectedIndex.Value = -1;

        TraceLog.Warn("No Item found for Number {0}! MeParID: {1}.{2}", ParActual, MeParID, MeParInst);
        IconShowErrorText();
      }
      actualSelectedIndex = UserSelectedIndex.Value;
      SuppressUserInputDetection = false;

      if (!SuppressUpdateSiblings)
      {
        OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.ActualValueChanged));
      }
    }

    private void ChangedIcon1Clicked(object sender, EventArgs e)
    {
      if (actualSelectedIndex == -1)
      {
        IconShowErrorText();
      }

      // When actualSelectedIndex is -1 the index handler returns early, so the buttons keep their
      // state.
      UserSelectedIndex.Value = actualSelectedIndex;

    }

    private void ObservableBool_PropObservableChanged(object sender, PropObservableEventArgs<bool?> e)
    {
      // Only a button turning on matters; the false values set on its siblings below come back
      // here and are ignored.
      if (e.NewValue == false) return;

      foreach (var item in SelectedRadioButtons)
      {
        if (item.Index == e.Index) continue;
        item.Value = false;
      }
      if (!SuppressUserInputDetection)
        UserHasChangedToIndex(e.Index);
    }
    private void UserHasChangedToIndex(int index)
    {
      UserSelectedIndex.Value = index;

      // Example: the actual index is 0 and the user picks index 2, so ParNew becomes the Number of
      // item 2 and the icon shows a change; picking 0 again restores ParActual.
      if (UserSelectedIndex.Value != actualSelectedIndex)
      {
        ParNew = OptionItems[UserSelectedIndex.Value].Number;
        ActualIsUnequalNew = true;
        IconShowChanged();
      }
      else
      {
        ParNew = ParActual;
        ActualIsUnequalNew = false;
        ChangedIcon1.IconHide();
      }

      if (!SuppressUpdateSiblings)
      {
        OnRiseUpdateSiblings(new UpdateSiblingsEventArgs(UpdateSiblingsEventArgs.Options.UserInputChanged));
      }

    }

    private void UserSelectedIndex_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // Skips -1 and any index past the last button, such as before the buttons are built.
      if (UserSelectedIndex.Value < 0 || UserSelectedIndex.Value >= SelectedRadioButtons.Count) return;
      SelectedRadioButtons[UserSelectedIndex.Value].Value = true;
    }
    private void OptionItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      // Every state starts again at false, so no button is on right after a rebuild.
      SelectedRadioButtons.Clear();
      for (int i = 0; i < OptionItems.Count; i++)
      {
        var radioButtonState = new PropObservable<bool?>(false, i);
        SelectedRadioButtons.Add(radioButtonState);
        radioButtonState.PropObservableChanged += ObservableBool_PropObservableChanged;
      }
    }
    private void RadioButton_Loaded(object sender, System.Windows.RoutedEventArgs e)
    {
      // The button of option i shows its text.
      var radioButton = (RadioButton)sender;
      radioButton.Content = OptionItems[((PropObservable<bool?>)radioButton.DataContext).Index].Option;
    }
    private void IconShowErrorText()
    {
      ChangedIcon1.IconShowErrorText(String.Format("No Item found for Number {0}! \n\nPlease select another setting or load default values!", ParActual), ValueRangeText);
    }
    private void IconShowChanged()
    {
      // The option the user picked, also when another option shares its Number.
      ChangedIcon1.IconShowChanged(OptionItems[UserSelectedIndex.Value].Option, GetActualOptionText());
    }
  }
}
