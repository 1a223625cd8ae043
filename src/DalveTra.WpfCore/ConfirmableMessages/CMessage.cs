/*
 * Keeps one shared list of messages, each keyed by source name and message text, and shows
 * unconfirmed ones in a window. AddOrUpdateMessage finds or creates an entry under a lock, lets
 * the filter copy in any saved confirmation, stamps the run index, rebuilds the tooltip and adds
 * new entries on the UI thread. FilterMessagesFromPreviousRun later drops entries not stamped with
 * the current run. Confirming selected messages writes them to the filter file, so they come back
 * already confirmed. Initialize must run before the window can appear, since MessageWindow stays
 * null until then.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DalveTra.Core.PropHelper;
using DalveTra.Core.StartupHelper;
using DalveTra.Core.Threading;
using Microsoft.Extensions.Configuration;

namespace DalveTra.WpfCore.ConfirmableMessages;

public class CMessage : INotifyPropertyChanged
{
    public delegate void DispatcherCallback(System.Action callback);

    public static CMessage Current { get => current; }
    public event PropertyChangedEventHandler PropertyChanged = (e, i) => { };
    public ObservableCollection<CMessageViewModel> Messages { get; set; } = [];
    public CMessageWindow MessageWindow { get; private set; }

    /// <summary>
    /// Built when the type is first touched, so AppSettings.Configuration must already be loaded
    /// before Current is read.
    /// </summary>
    private static readonly CMessage current = new CMessage();
    protected NotifyProperty Props;
    /// <summary>
    /// Guards lookups and changes to Messages made from worker threads, while the collection itself
    /// is only changed through the dispatcher.
    /// </summary>
    internal object messagesLocker = new object();
    private CMessageFilter messageFilter;
    private IConfigurationSection configSection;

    public CMessage()
    {
        Props = new NotifyProperty(this);

        configSection = AppSettings.Configuration.GetSection("CMessageManager");
        messageFilter = new CMessageFilter(configSection["XmlFileFilterPath"]);
    }
    public void Initialize()
    {
        MessageWindow = new CMessageWindow();

        // Closes the window when ThreadMaster's token is cancelled.
        ThreadMaster.CancellationToken.Register(() =>
        {
            MessageWindow.Close();
        });
    }
    /// <summary>
    /// Clearing IsSelected means a repeated call will not confirm the same items again, and the
    /// filter file is saved once for each item.
    /// </summary>
    internal static void SetAllSelectedMessagesToConfirmed(string confirmOpratorName, string confirmReason)
    {
        foreach (var item in Current.Messages.Where(p => p.IsSelected == true))
        {
            item.IsSelected = false;
            item.IsConfirmed = true;
            item.ConfirmOpratorName = confirmOpratorName;
            item.ConfirmReason = confirmReason;
            item.ConfirmDateTime = DateTime.Now;
            AddConfirmedMessage(item);
        }
    }
    /// <summary>
    /// Records the confirmation in the filter and writes the file at once.
    /// </summary>
    public static void AddConfirmedMessage(CMessageViewModel newFilteredMessage)
    {
        Current.messageFilter.AddNewFilterInformation(newFilteredMessage);
        Current.messageFilter.SaveFilterFile();
    }

    internal void AddOrUpdateMessage(CMessageSource source, string message, CMessageLevel level)
    {
        lock (messagesLocker)
        {
            bool isNew = false;
            // SingleOrDefault throws if two entries share this key, which cannot happen while new
            // entries are only added here when no match exists.
            var currentMessage = Messages.Where(p => p.Source == source.Name && p.Message == message).SingleOrDefault();
            if (currentMessage == null)
            {
                currentMessage = new CMessageViewModel();
                currentMessage.Source = source.Name;
                currentMessage.Message = message;
                isNew = true;
            }
            currentMessage.Level = level;
            // The filter copies in the confirmed data saved earlier for this level, or clears it.
            currentMessage = messageFilter.AddFilterInformation(currentMessage);
            // Stamped on every report, so a message seen again in the current run survives
            // FilterMessagesFromPreviousRun.
            currentMessage.RunIndex = source.RunIndex;

            AddToolTipText(currentMessage);

            // Existing entries are updated in place, and only new ones go into the bound
            // collection on the UI thread, raising the window when they are unconfirmed.
            if (isNew)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Messages.Add(currentMessage);

                    if (currentMessage.IsConfirmed == false)
                    {
                        MessageWindow?.Show();
                        MessageWindow?.Activate();
                    }
                });
            }
        }
    }

    internal void FilterMessagesFromPreviousRun(CMessageSource cMessageSource)
    {
        lock (messagesLocker)
        {
            // Removes entries from every source whose index differs, not only from this one: with
            // RunIndex 3, entries stamped 2 go. ToList takes a snapshot so removal does not change
            // the sequence being read.
            var itemsToRemove = Messages.Where(p => p.RunIndex != cMessageSource.RunIndex).ToList();
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (var item in itemsToRemove)
                {
                    Messages.Remove(item);
                }
            });
        }
    }
    /// <summary>
    /// Rebuilt from scratch each time, and the confirmation lines are added only for confirmed
    /// messages.
    /// </summary>
    private void AddToolTipText(CMessageViewModel currentMessage)
    {
        currentMessage.ToolTipText = "";
        currentMessage.ToolTipText += $"Source: {currentMessage.Source}" + System.Environment.NewLine;
        currentMessage.ToolTipText += $"Message: {currentMessage.Message}" + System.Environment.NewLine;
        if (currentMessage.IsConfirmed)
        {
            currentMessage.ToolTipText += $"Confirm Operator Name: {currentMessage.ConfirmOpratorName}" + System.Environment.NewLine;
            currentMessage.ToolTipText += $"Confirm Reason: {currentMessage.ConfirmReason}" + System.Environment.NewLine;
            currentMessage.ToolTipText += $"Confirm DateTime: {currentMessage.ConfirmDateTime}" + System.Environment.NewLine;
        }
    }
}
