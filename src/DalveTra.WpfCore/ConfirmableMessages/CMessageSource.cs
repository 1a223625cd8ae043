/*
 * A named producer of confirmable messages. Each Info, Warn or Error call formats the text, writes
 * it to the trace log and adds or updates it in the shared message list under the matching level.
 * StartRun advances RunIndex. EndRun hands this source to the list's
 * FilterMessagesFromPreviousRun.
 */
using DalveTra.Core.Diagnostics;

namespace DalveTra.WpfCore.ConfirmableMessages
{
    public class CMessageSource
    {
        internal string Name { get; set; }
        internal int RunIndex { get; private set; }

        public CMessageSource(string sourceName)
        {
            this.Name = sourceName;
        }

        public void StartRun()
        {
            // RunIndex starts at 0, so the first StartRun makes it 1.
            this.RunIndex++;
        }

        public void EndRun()
        {
            CMessage.Current.FilterMessagesFromPreviousRun(this);
        }

        public void Info(string messageFormat, params object[] messageArgs)
        {
            // string.Format throws if the format refers to more arguments than were passed, before
            // anything is logged or added.
            TraceLog.Info("Source: {0}; Message: {1}", this.Name, string.Format(messageFormat, messageArgs));
            CMessage.Current.AddOrUpdateMessage(this, string.Format(messageFormat, messageArgs), CMessageLevel.Info);
        }

        public void Warn(string messageFormat, params object[] messageArgs)
        {
            TraceLog.Warn("Source: {0}; Message: {1}", this.Name, string.Format(messageFormat, messageArgs));
            CMessage.Current.AddOrUpdateMessage(this, string.Format(messageFormat, messageArgs), CMessageLevel.Warning);
        }

        public void Error(string messageFormat, params object[] messageArgs)
        {
            TraceLog.Error("Source: {0}; Message: {1}", this.Name, string.Format(messageFormat, messageArgs));
            CMessage.Current.AddOrUpdateMessage(this, string.Format(messageFormat, messageArgs), CMessageLevel.Error);
        }
    }
}
