// Stand-in for the BITS service (BackgroundCopyManager coclass): keeps the jobs of this process and moves their files over HTTP(S) or the file system on a worker thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace Lorvevex.Replicator.Utilities.BITS
{
    /// <summary>
    /// Creates, finds and lists transfer jobs. All managers of a process share one job table, as all
    /// callers share the one BITS service.
    /// </summary>
    public class BackgroundCopyManager : IBackgroundCopyManager
    {
        /// <summary>BG_E_NOT_FOUND: the requested job does not exist.</summary>
        internal const int BG_E_NOT_FOUND = unchecked((int)0x80200001);

        internal static readonly Dictionary<Guid, BackgroundCopyJob> Jobs = new Dictionary<Guid, BackgroundCopyJob>();

        public void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob)
        {
            BackgroundCopyJob job = new BackgroundCopyJob(DisplayName, Type);
            lock (Jobs)
            {
                Jobs[job.Id] = job;
            }
            pJobId = job.Id;
            ppJob = job;
        }

        public void GetJob(ref Guid jobID, out IBackgroundCopyJob ppJob)
        {
            BackgroundCopyJob job;
            lock (Jobs)
            {
                Jobs.TryGetValue(jobID, out job);
            }
            if (job == null)
                throw new COMException("The requested job was not found.", BG_E_NOT_FOUND);
            ppJob = job;
        }

        public void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum)
        {
            lock (Jobs)
            {
                ppEnum = new JobEnumerator(new List<IBackgroundCopyJob>(Jobs.Values));
            }
        }

        private class JobEnumerator : IEnumBackgroundCopyJobs
        {
            private readonly List<IBackgroundCopyJob> _jobs;
            private int _next;

            public JobEnumerator(List<IBackgroundCopyJob> jobs) { _jobs = jobs; }

            public void Next(uint celt, out IBackgroundCopyJob rgelt, out uint pceltFetched)
            {
                rgelt = null;
                pceltFetched = 0;
                if (celt > 0 && _next < _jobs.Count)
                {
                    rgelt = _jobs[_next++];
                    pceltFetched = 1;
                }
            }

            public void GetCount(out uint puCount) { puCount = (uint)_jobs.Count; }
        }
    }

    /// <summary>
    /// One transfer job. Resume starts the transfer of its files on a worker thread; a download lands
    /// in a temporary file that Complete renames to the local name, as BITS does.
    /// </summary>
    public class BackgroundCopyJob : IBackgroundCopyJob2
    {
        private const string TEMP_SUFFIX = ".bitstmp";
        private readonly object _sync = new object();
        private readonly List<CopyFile> _files = new List<CopyFile>();
        private readonly BG_JOB_TYPE _type;
        private readonly string _displayName;
        private string _description = string.Empty;
        private BG_JOB_PRIORITY _priority = BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL;
        private BG_JOB_STATE _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
        private BG_JOB_NOTIFICATION_TYPE _notifyFlags = BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_TRANSFERRED | BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_ERROR;
        private IBackgroundCopyCallback _callback;
        private NetworkCredential _credentials;
        private CopyError _error;
        private uint _errorCount;
        private DateTime _created = DateTime.UtcNow;
        private DateTime _modified = DateTime.UtcNow;
        private DateTime _transferred = DateTime.MinValue;
        private ulong _bytesTotal;
        private ulong _bytesTransferred;
        private uint _filesTransferred;

        public BackgroundCopyJob(string DisplayName, BG_JOB_TYPE Type)
        {
            Id = Guid.NewGuid();
            _displayName = DisplayName;
            _type = Type;
        }

        public Guid Id { get; private set; }

        public void AddFile(string RemoteUrl, string LocalName)
        {
            lock (_sync)
            {
                if (_type == BG_JOB_TYPE.BG_JOB_TYPE_UPLOAD && _files.Count > 0)
                    throw new COMException("An upload job can hold only one file.", unchecked((int)0x80200033));
                _files.Add(new CopyFile(RemoteUrl, LocalName));
                touch();
            }
        }

        public void SetCredentials(ref BG_AUTH_CREDENTIALS credentials)
        {
            _credentials = new NetworkCredential(credentials.Credentials.Basic.UserName, credentials.Credentials.Basic.Password);
        }

        public void EnumFiles(out IEnumBackgroundCopyFiles pEnum)
        {
            lock (_sync)
            {
                pEnum = new FileEnumerator(new List<IBackgroundCopyFile>(_files));
            }
        }

        public void Suspend()
        {
            lock (_sync)
            {
                checkNotFinal();
                if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                    _state = BG_JOB_STATE.BG_JOB_STATE_SUSPENDED;
                touch();
            }
        }

        public void Resume()
        {
            lock (_sync)
            {
                checkNotFinal();
                if (_files.Count == 0)
                    throw new COMException("The job holds no files.", unchecked((int)0x80200002));
                if (_state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED || _state == BG_JOB_STATE.BG_JOB_STATE_CONNECTING ||
                    _state == BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
                    return;
                _state = BG_JOB_STATE.BG_JOB_STATE_QUEUED;
                _error = null;
                touch();
            }
            Thread worker = new Thread(transfer);
            worker.IsBackground = true;
            worker.Start();
        }

        public void Cancel()
        {
            lock (_sync)
            {
                checkNotFinal();
                _state = BG_JOB_STATE.BG_JOB_STATE_CANCELLED;
                foreach (CopyFile file in _files)
                {
                    if (_type == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                        tryDelete(file.LocalName + TEMP_SUFFIX);
                }
                touch();
            }
            forget();
        }

        public void Complete()
        {
            lock (_sync)
            {
                checkNotFinal();
                if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED)
                    throw new COMException("The job has not transferred all of its files.", unchecked((int)0x80200007));
                if (_type == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD)
                {
                    foreach (CopyFile file in _files)
                    {
                        if (File.Exists(file.LocalName))
                            File.Delete(file.LocalName);
                        File.Move(file.LocalName + TEMP_SUFFIX, file.LocalName);
                    }
                }
                _state = BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED;
                touch();
            }
            forget();
        }

        public void GetId(out Guid pVal) { pVal = Id; }

        public void GetType(out BG_JOB_TYPE pVal) { pVal = _type; }

        public void GetProgress(out _BG_JOB_PROGRESS pVal)
        {
            lock (_sync)
            {
                pVal.BytesTotal = _bytesTotal;
                pVal.BytesTransferred = _bytesTransferred;
                pVal.FilesTotal = (uint)_files.Count;
                pVal.FilesTransferred = _filesTransferred;
            }
        }

        public void GetTimes(out _BG_JOB_TIMES pVal)
        {
            lock (_sync)
            {
                pVal.CreationTime = toFileTime(_created);
                pVal.ModificationTime = toFileTime(_modified);
                pVal.TransferCompletionTime = toFileTime(_transferred);
            }
        }

        public void GetState(out BG_JOB_STATE pVal) { lock (_sync) { pVal = _state; } }

        public void GetError(out IBackgroundCopyError ppError)
        {
            lock (_sync)
            {
                if (_error == null)
                    throw new COMException("The job has no error.", unchecked((int)0x80200004));
                ppError = _error;
            }
        }

        /// <summary>
        /// How many times a transfer of the job has failed.
        /// </summary>
        public void GetErrorCount(out uint Errors) { lock (_sync) { Errors = _errorCount; } }

        public void GetOwner(out string pVal) { pVal = Environment.UserDomainName + "\\" + Environment.UserName; }

        public void GetDisplayName(out string pVal) { pVal = _displayName; }

        public void SetDescription(string Val) { _description = Val ?? string.Empty; touch(); }

        public void GetDescription(out string pVal) { pVal = _description; }

        public void SetPriority(BG_JOB_PRIORITY Val) { _priority = Val; touch(); }

        public void GetPriority(out BG_JOB_PRIORITY pVal) { pVal = _priority; }

        public void SetNotifyFlags(BG_JOB_NOTIFICATION_TYPE Val) { _notifyFlags = Val; }

        public void SetNotifyInterface(object Val) { _callback = Val as IBackgroundCopyCallback; }

        public void SetMinimumRetryDelay(uint Seconds) { }

        public void SetNoProgressTimeout(uint Seconds) { }

        private void transfer()
        {
            List<CopyFile> files;
            lock (_sync)
            {
                if (_state != BG_JOB_STATE.BG_JOB_STATE_QUEUED)
                    return;
                _state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING;
                files = new List<CopyFile>(_files);
                _bytesTotal = 0;
                _bytesTransferred = 0;
                _filesTransferred = 0;
            }

            foreach (CopyFile file in files)
            {
                CopyError error = null;
                try
                {
                    long length = _type == BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD ? download(file) : upload(file);
                    lock (_sync)
                    {
                        _bytesTotal += (ulong)length;
                        _bytesTransferred += (ulong)length;
                        _filesTransferred++;
                    }
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = ex.Response as HttpWebResponse;
                    int code = response != null ? unchecked((int)0x80190000) + (int)response.StatusCode : ex.HResult;
                    error = new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE, code, ex.Message);
                }
                catch (IOException ex)
                {
                    error = new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, ex.HResult, ex.Message);
                }
                catch (UnauthorizedAccessException ex)
                {
                    error = new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE, ex.HResult, ex.Message);
                }
                catch (Exception ex)
                {
                    error = new CopyError(BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_GENERAL_TRANSPORT, ex.HResult, ex.Message);
                }

                if (error != null)
                {
                    lock (_sync)
                    {
                        if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
                            return;
                        _error = error;
                        _errorCount++;
                        _state = BG_JOB_STATE.BG_JOB_STATE_ERROR;
                        touch();
                    }
                    if (_callback != null && (_notifyFlags & BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_ERROR) != 0)
                        _callback.JobError(this, error);
                    return;
                }
            }

            lock (_sync)
            {
                if (_state != BG_JOB_STATE.BG_JOB_STATE_TRANSFERRING)
                    return;
                _state = BG_JOB_STATE.BG_JOB_STATE_TRANSFERRED;
                _transferred = DateTime.UtcNow;
                touch();
            }
            if (_callback != null && (_notifyFlags & BG_JOB_NOTIFICATION_TYPE.BG_NOTIFY_JOB_TRANSFERRED) != 0)
                _callback.JobTransferred(this);
        }

        private long download(CopyFile file)
        {
            string target = file.LocalName + TEMP_SUFFIX;
            string directory = Path.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
            Uri remote = new Uri(file.RemoteName, UriKind.RelativeOrAbsolute);
            if (!remote.IsAbsoluteUri || remote.IsFile)
            {
                File.Copy(remote.IsAbsoluteUri ? remote.LocalPath : file.RemoteName, target, true);
            }
            else
            {
                using (WebClient client = createClient())
                {
                    client.DownloadFile(remote, target);
                }
            }
            return new FileInfo(target).Length;
        }

        private long upload(CopyFile file)
        {
            long length = new FileInfo(file.LocalName).Length;
            Uri remote = new Uri(file.RemoteName, UriKind.RelativeOrAbsolute);
            if (!remote.IsAbsoluteUri || remote.IsFile)
            {
                string target = remote.IsAbsoluteUri ? remote.LocalPath : file.RemoteName;
                string directory = Path.GetDirectoryName(target);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);
                File.Copy(file.LocalName, target, true);
            }
            else
            {
                using (WebClient client = createClient())
                {
                    client.UploadFile(remote, "PUT", file.LocalName);
                }
            }
            return length;
        }

        private WebClient createClient()
        {
            WebClient client = new WebClient();
            if (_credentials != null && !string.IsNullOrEmpty(_credentials.UserName))
                client.Credentials = _credentials;
            else
                client.UseDefaultCredentials = true;
            return client;
        }

        private void checkNotFinal()
        {
            if (_state == BG_JOB_STATE.BG_JOB_STATE_CANCELLED || _state == BG_JOB_STATE.BG_JOB_STATE_ACKNOWLEDGED)
                throw new COMException("The job has been cancelled or completed.", unchecked((int)0x80200003));
        }

        private void touch() { _modified = DateTime.UtcNow; }

        private void forget()
        {
            lock (BackgroundCopyManager.Jobs)
            {
                BackgroundCopyManager.Jobs.Remove(Id);
            }
        }

        private static void tryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (IOException) { }
        }

        private static _FILETIME toFileTime(DateTime time)
        {
            _FILETIME fileTime;
            long value = time == DateTime.MinValue ? 0 : time.ToFileTimeUtc();
            fileTime.dwLowDateTime = unchecked((uint)(value & 0xFFFFFFFF));
            fileTime.dwHighDateTime = unchecked((uint)(value >> 32));
            return fileTime;
        }

        private class CopyFile : IBackgroundCopyFile
        {
            public CopyFile(string remoteName, string localName)
            {
                RemoteName = remoteName;
                LocalName = localName;
            }

            public string RemoteName { get; private set; }
            public string LocalName { get; private set; }

            public void GetRemoteName(out string pVal) { pVal = RemoteName; }
            public void GetLocalName(out string pVal) { pVal = LocalName; }
        }

        private class FileEnumerator : IEnumBackgroundCopyFiles
        {
            private readonly List<IBackgroundCopyFile> _items;
            private int _next;

            public FileEnumerator(List<IBackgroundCopyFile> items) { _items = items; }

            public void Next(uint celt, out IBackgroundCopyFile rgelt, out uint pceltFetched)
            {
                rgelt = null;
                pceltFetched = 0;
                if (celt > 0 && _next < _items.Count)
                {
                    rgelt = _items[_next++];
                    pceltFetched = 1;
                }
            }

            public void GetCount(out uint puCount) { puCount = (uint)_items.Count; }
        }

        private class CopyError : IBackgroundCopyError
        {
            private readonly BG_ERROR_CONTEXT _context;
            private readonly int _code;
            private readonly string _description;

            public CopyError(BG_ERROR_CONTEXT context, int code, string description)
            {
                _context = context;
                _code = code;
                _description = description;
            }

            public void GetError(out BG_ERROR_CONTEXT pContext, out int pCode)
            {
                pContext = _context;
                pCode = _code;
            }

            public void GetErrorDescription(uint LanguageId, out string pErrorDescription) { pErrorDescription = _description; }

            public void GetErrorContextDescription(uint LanguageId, out string pContextDescription)
            {
                switch (_context)
                {
                    case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_LOCAL_FILE:
                        pContextDescription = "The error occurred while processing the local file.";
                        break;
                    case BG_ERROR_CONTEXT.BG_ERROR_CONTEXT_REMOTE_FILE:
                        pContextDescription = "The error occurred while processing the remote file.";
                        break;
                    default:
                        pContextDescription = "The error occurred in the transport layer.";
                        break;
                }
            }
        }
    }
}
