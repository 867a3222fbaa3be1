/*
 * Carries one browser console message and its severity to subscribers of the server's message
 * event; when only the text is given, the level defaults to Error.
 */
using Android.Webkit;
using System;

namespace CalnoMex.Android.Ultilities
{
    public class JavascriptMessageEventArgs : EventArgs
    {
        public JavascriptMessageEventArgs(string message)
        {
            MessageLevel = ConsoleMessage.MessageLevel.Error;

            Message = message;
        }

        public JavascriptMessageEventArgs(string message, ConsoleMessage.MessageLevel messageLevel) :
            this(message)
        {
            // Runs after the chained constructor, so it replaces that Error default.
            MessageLevel = messageLevel;
        }

        public string Message { get; private set; }

        public ConsoleMessage.MessageLevel MessageLevel { get; private set; }
    }
}
