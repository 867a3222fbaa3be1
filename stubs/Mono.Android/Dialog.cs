// Stand-in for Xamarin.Android's Android.App.AlertDialog and its Builder: Show prints
// "[Dialog] <title>: <message> [<positive>] [<negative>]"; the button comes from AndroidHost.DialogButton
// at once, or later from AndroidHost.ClickDialog. A click runs the button's handler on the UI thread and
// closes the dialog.
using System;
using Android.Content;
using Android.Host;

namespace Android.App
{
    public class AlertDialog : Java.Lang.Object
    {
        string title, message, positive, negative;
        EventHandler<DialogClickEventArgs> onPositive, onNegative;

        internal string Text => $"{title}: {message}" + (positive == null ? "" : $" [{positive}]") + (negative == null ? "" : $" [{negative}]");

        public void Show() => AndroidHost.DialogShown(this);

        public void Dismiss() => AndroidHost.DialogClosed(this);

        /// <summary>Runs on the UI thread; a dialog already closed takes no click.</summary>
        internal void Click(bool positiveButton)
        {
            if (!AndroidHost.DialogClosed(this)) return;
            (positiveButton ? onPositive : onNegative)?.Invoke(this, new DialogClickEventArgs(positiveButton ? -1 : -2));
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog dialog = new AlertDialog();

            public Builder(Context context) { }

            public Builder SetTitle(string title) { dialog.title = title; return this; }

            public Builder SetMessage(string message) { dialog.message = message; return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.positive = text;
                dialog.onPositive = handler;
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.negative = text;
                dialog.onNegative = handler;
                return this;
            }

            public AlertDialog Create() => dialog;

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }
}
