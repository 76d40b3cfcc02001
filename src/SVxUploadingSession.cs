using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SharedViews
{
    /// <summary>
    /// One upload of a shared view. The page reports on it by Id; the status dialog listens to its
    /// changes.
    /// </summary>
    public class SVxUploadingSession : INotifyPropertyChanged, IDisposable
    {
        private int _errorCode = SVxErrorCodes.Uploading;
        private long _uploadedSize;
        private string _uploadURL;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Id { get; } = Guid.NewGuid().ToString();
        public string DisplayName { get; set; }
        public string ThumbnailFile { get; set; }

        public int ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; OnPropertyChanged(); }
        }

        public long UploadedSize
        {
            get { return _uploadedSize; }
            set { _uploadedSize = value; OnPropertyChanged(); }
        }

        public string UploadURL
        {
            get { return _uploadURL; }
            set { _uploadURL = value; OnPropertyChanged(); }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Takes the session out of the manager, so later reports with its id find nothing.
        /// </summary>
        public void Dispose()
        {
            SVxUploadingSessionManager.Instance.Remove(Id);
        }
    }

    /// <summary>
    /// The sessions whose uploads are running, by id.
    /// </summary>
    public class SVxUploadingSessionManager
    {
        public static SVxUploadingSessionManager Instance { get; } = new SVxUploadingSessionManager();

        private readonly Dictionary<string, SVxUploadingSession> _sessions = new Dictionary<string, SVxUploadingSession>();

        public void Add(string id, SVxUploadingSession session)
        {
            _sessions[id] = session;
        }

        /// <summary>
        /// Null for an id the manager doesn't hold.
        /// </summary>
        public SVxUploadingSession Find(string id)
        {
            _sessions.TryGetValue(id, out var session);
            return session;
        }

        public void Remove(string id)
        {
            _sessions.Remove(id);
        }
    }
}
