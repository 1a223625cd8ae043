/*
 * Keeps a list of message confirmations persisted in an XML file and applies it to messages. A
 * message gets the confirmation of the first stored entry with the same source, text and level, or
 * is reset to unconfirmed. The file is read at construction and then watched. Each change event
 * restarts a three-second one-shot timer; when the timer fires, the file is re-read and applied
 * again to every current message. Access to the loaded list goes through filterLocker, because the
 * timer fires on a thread-pool thread.
 */
using DalveTra.Core.Diagnostics;
using DalveTra.Core.PropHelper;
using System;
using System.IO;
using System.Linq;
using System.Timers;
using System.Xml.Serialization;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    public class CMessageFilter
    {
        /// <summary>
        /// One-shot debounce timer: a burst of watcher events causes only one reload, three seconds
        /// after the last event.
        /// </summary>
        private Timer fileChangedTimer;
        private FileSystemWatcher watcher;
        private string filterXmlFullPath;
        /// <summary>
        /// Replaced whole on each reload; readers and writers take filterLocker.
        /// </summary>
        private CMessageFilterData filterDataRoot;
        private object filterLocker = new object();

        public CMessageFilter(string filterXmlFullPath)
        {
            try
            {
                this.filterXmlFullPath = filterXmlFullPath;

                // Read before the timer and watcher exist, so filterDataRoot is set before any
                // change event can start a reload.
                ReadFilterFile();

                // With AutoReset false, the timer fires once per Start; Watcher_Changed restarts
                // it.
                fileChangedTimer = new Timer(3000);
                fileChangedTimer.AutoReset = false;
                fileChangedTimer.Elapsed += FileChangedTimer_Elapsed;

                // Watches only the filter file's name within its directory. Only Changed is
                // subscribed, so renames and deletions start no reload.
                watcher = new FileSystemWatcher
                {
                    Path = Path.GetDirectoryName(filterXmlFullPath),
                    Filter = Path.GetFileName(filterXmlFullPath),
                    NotifyFilter = NotifyFilters.Attributes | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess | NotifyFilters.CreationTime,
                };
                watcher.Changed += Watcher_Changed;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception exc)
            {
                TraceLog.Error("Error during filter initialization: " + exc.Message);
                // Logged and rethrown, so a failed construction still reaches the caller.
                throw;
            }
        }

        /// <summary>
        /// Returns the same instance it was given, after overwriting its four confirmation
        /// properties. They come from the matching stored entry, or otherwise from the unconfirmed
        /// defaults: MinValue time and empty strings.
        /// </summary>
        internal CMessageViewModel AddFilterInformation(CMessageViewModel newMessage)
        {
            lock (filterLocker)
            {
                // On duplicates the first stored entry wins. A match copies its confirmation into
                // newMessage; the stored instance itself is never handed out.
                var filter = filterDataRoot.CMessages.FirstOrDefault(p => p.Source == newMessage.Source && p.Message == newMessage.Message && p.Level == newMessage.Level);

                if (filter != null)
                {
                    newMessage.IsConfirmed = filter.IsConfirmed;
                    newMessage.ConfirmDateTime = filter.ConfirmDateTime;
                    newMessage.ConfirmReason = filter.ConfirmReason;
                    newMessage.ConfirmOpratorName = filter.ConfirmOpratorName;
                    return newMessage;
                }

                // With no match, any earlier confirmation on the message is cleared, so a reload
                // that drops an entry also unconfirms the listed message.
                newMessage.IsConfirmed = false;
                newMessage.ConfirmDateTime = DateTime.MinValue;
                newMessage.ConfirmReason = "";
                newMessage.ConfirmOpratorName = "";
                return newMessage;
            }
        }
        /// <summary>
        /// Changes only the in-memory list; SaveFilterFile must be called to persist it.
        /// </summary>
        internal void AddNewFilterInformation(CMessageViewModel newMessage)
        {
            lock (filterLocker)
            {
                // A copy is stored, so a later change to the listed message (its level) leaves the
                // stored confirmation as it was.
                var storedMessage = new CMessageViewModel();
                PropertiesUpdater.UpdatePublicProperties(storedMessage, newMessage);
                filterDataRoot.CMessages.Add(storedMessage);
            }
        }

        /// <summary>
        /// Overwrites the file with the whole in-memory list. The write itself raises the watcher,
        /// so a reload follows three seconds later and applies the saved data again.
        /// </summary>
        internal void SaveFilterFile()
        {
            var xmlSerializer = new XmlSerializer(typeof(CMessageFilterData));
            TextWriter tw = new StreamWriter(filterXmlFullPath);

            lock (filterLocker)
            {
                xmlSerializer.Serialize(tw, filterDataRoot);
            }
            tw.Close();
        }

        private void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            TraceLog.Verbose("File changed: {0}; {1}; {2}", e.ChangeType, e.FullPath, e.Name);

            // Stop and then Start restart the three-second countdown, so the reload waits until
            // the file has been quiet that long.
            fileChangedTimer.Stop();
            fileChangedTimer.Start();
        }

        /// <summary>
        /// Runs on a thread-pool thread, so the reload and the update rely on locks rather than on
        /// the UI thread.
        /// </summary>
        private void FileChangedTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            TraceLog.Verbose("ChangedTimer_Elapsed");

            // Read first, so that the update applies the freshly loaded entries.
            ReadFilterFile();
            this.UpdateMessagesWithFilterInformation();
        }
        
        private void ReadFilterFile()
        {
            // A missing file gives an empty list, so every message then becomes unconfirmed.
            if (File.Exists(filterXmlFullPath))
            {
                var xmlSerializer = new XmlSerializer(typeof(CMessageFilterData));
                // Closed also when a malformed or half-written file makes Deserialize throw.
                using TextReader tr = new StreamReader(filterXmlFullPath);

                lock (filterLocker)
                {
                    filterDataRoot = (CMessageFilterData)xmlSerializer.Deserialize(tr);
                }
            }
            else
            {
                filterDataRoot = new CMessageFilterData();
            }
        }

        /// <summary>
        /// Gives each current message the confirmation of its stored entry where one exists, in
        /// place. It holds the messages' lock, so no message is added or removed meanwhile.
        /// </summary>
        private void UpdateMessagesWithFilterInformation()
        {
            lock (CMessage.Current.messagesLocker)
            {
                foreach (var item in CMessage.Current.Messages)
                {
                    // AddFilterInformation takes filterLocker while the messages' lock is held, so
                    // the lock order here is messages, then filter.
                    this.AddFilterInformation(item);
                }
            }
        }
    }
}
