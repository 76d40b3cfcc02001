// Stand-in for the host's sign-in service (AddinNETFramework.A360LoginManager). It is not the
// service: SignOn signs the machine's user in with a fresh token, and the server is production
// unless a test's own call sets it.
using System;
using System.Collections.Generic;

namespace AddinNETFramework
{
    public class A360LoginManager
    {
        public enum ServerType { Production, Staging }
        public enum AuthStatusChangeReason { SignedIn }

        public interface ILoginEventsListener
        {
            void OnAuthStatusChanged(AuthStatusChangeReason reason);
        }

        private static A360LoginManager _instance;
        private readonly Dictionary<string, ILoginEventsListener> _listeners = new Dictionary<string, ILoginEventsListener>();
        private string _token;
        private string _userName;
        private string _userId;

        public static A360LoginManager GetInstance()
        {
            return _instance ?? (_instance = new A360LoginManager());
        }

        public ServerType Server { get; set; } = ServerType.Production;

        public ServerType GetServer() => this.Server;

        public void Register(string key, ILoginEventsListener listener)
        {
            _listeners[key] = listener;
        }

        public void Unregister(string key)
        {
            _listeners.Remove(key);
        }

        public bool SignOn(Inventor.Application application)
        {
            _userName = Environment.UserName;
            _userId = Guid.NewGuid().ToString("N");
            _token = Guid.NewGuid().ToString("N");
            foreach (var listener in new List<ILoginEventsListener>(_listeners.Values))
            {
                listener.OnAuthStatusChanged(AuthStatusChangeReason.SignedIn);
            }
            return true;
        }

        public bool IsLoginValid() => _token != null;
        public string GetOAuth2AccessToken() => _token;
        public string GetUserName() => _userName;
        public string GetUserId() => _userId;
        public string GetUserEmail() => _userName + "@localhost";

        /// <summary>The stand-in has no sign-in server to sign a link with: the link is returned as it is.</summary>
        public string SignUrlForBrowser(string url, bool newSession) => url;
    }
}
