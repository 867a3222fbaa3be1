using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace BelnoTra.Hybrid.Android
{
    /// <summary>
    /// Activity that hands each started-for-result request's answer to the callback given with it.
    /// </summary>
    public class BaseActivity : Activity
    {
        private readonly Dictionary<int, Action<int, Result, Intent>> _resultCallbacks = new Dictionary<int, Action<int, Result, Intent>>();

        /// <summary>
        /// A later start with the same request code replaces the waiting callback.
        /// </summary>
        public void StartActivity(Intent intent, int requestCode, Action<int, Result, Intent> callback)
        {
            _resultCallbacks[requestCode] = callback;
            StartActivityForResult(intent, requestCode);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (_resultCallbacks.Remove(requestCode, out var callback))
            {
                callback(requestCode, resultCode, data);
            }
        }
    }
}
