// Stand-in for the material design themes package: SnackbarMessageQueue keeps the messages queued for a snackbar
// and how long each is to show. Nothing here renders them.
using System;
using System.Collections.Generic;

namespace MaterialDesignThemes.Wpf
{
    public class SnackbarMessageQueue
    {
        private readonly TimeSpan messageDuration;
        private readonly List<object> messages = new List<object>();

        public SnackbarMessageQueue(TimeSpan messageDuration)
        {
            this.messageDuration = messageDuration;
        }

        /// <summary>
        /// When true, a message equal to one still queued is not queued again.
        /// </summary>
        public bool DiscardDuplicates { get; set; }

        public void Enqueue(object content)
        {
            lock(messages)
            {
                if(DiscardDuplicates && messages.Contains(content))
                {
                    return;
                }
                messages.Add(content);
            }
        }

        /// <summary>
        /// Drops every queued message.
        /// </summary>
        public void Clear()
        {
            lock(messages)
            {
                messages.Clear();
            }
        }
    }
}
