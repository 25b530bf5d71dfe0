/*
 * Event arguments that carry one settable text value to subscribers.
 */
using System;

namespace KUploadConsole.Model.Components
{
    public class EventArgsString : EventArgs
    {
        public string Text { get; set; }
        public EventArgsString(string text)
        {
            Text = text;
        }
    }
}
