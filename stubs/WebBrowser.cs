// Stand-in for the host's embedded browser (Autodesk.Inventor.WebBrowser). It renders nothing: it
// keeps the address it was sent to, the handler the add-in registers, and the callbacks and
// scripts the add-in sends, so that a caller can play the page.
using System;
using System.Collections.Generic;

namespace Autodesk.Inventor.WebBrowser
{
    /// <summary>The calls a page makes into its host.</summary>
    public interface IWebBrowserJavaScriptCallEvents
    {
        void OnCommandCall(string name, string jsonParameters);
        object OnQueryCall(string name, string jsonParameters);
        void OnNotifyCallback(string callbackName, string callbackId);
    }

    public class EmbeddedBrowser
    {
        private static int _lastHandle;

        public IntPtr Handle { get; } = new IntPtr(++_lastHandle);
        public string Url { get; private set; }
        public IWebBrowserJavaScriptCallEvents CallHandler { get; private set; }
        public List<KeyValuePair<string, object>> Callbacks { get; } = new List<KeyValuePair<string, object>>();
        public List<string> Scripts { get; } = new List<string>();

        public void Navigate(string url)
        {
            this.Url = url;
        }

        public void RegisterCallHandler(IWebBrowserJavaScriptCallEvents handler)
        {
            this.CallHandler = handler;
        }

        public void InvokeJavascriptCallback(string callbackId, object argument)
        {
            this.Callbacks.Add(new KeyValuePair<string, object>(callbackId, argument));
        }

        public void ExecuteJavaScript(string script)
        {
            this.Scripts.Add(script);
        }
    }
}
