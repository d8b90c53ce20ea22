// Stand-in for the BITS (Background Intelligent Transfer Service) COM interop types: the enums, structs and interfaces of bits.idl that the replicator calls.
using System;

namespace Lorvevex.Replicator.Utilities.BITS
{
    public enum BG_JOB_STATE
    {
        BG_JOB_STATE_QUEUED = 0,
        BG_JOB_STATE_CONNECTING = 1,
        BG_JOB_STATE_TRANSFERRING = 2,
        BG_JOB_STATE_SUSPENDED = 3,
        BG_JOB_STATE_ERROR = 4,
        BG_JOB_STATE_TRANSIENT_ERROR = 5,
        BG_JOB_STATE_TRANSFERRED = 6,
        BG_JOB_STATE_ACKNOWLEDGED = 7,
        BG_JOB_STATE_CANCELLED = 8
    }

    public enum BG_JOB_TYPE
    {
        BG_JOB_TYPE_DOWNLOAD = 0,
        BG_JOB_TYPE_UPLOAD = 1,
        BG_JOB_TYPE_UPLOAD_REPLY = 2
    }

    public enum BG_JOB_PRIORITY
    {
        BG_JOB_PRIORITY_FOREGROUND = 0,
        BG_JOB_PRIORITY_HIGH = 1,
        BG_JOB_PRIORITY_NORMAL = 2,
        BG_JOB_PRIORITY_LOW = 3
    }

    public enum BG_ERROR_CONTEXT
    {
        BG_ERROR_CONTEXT_NONE = 0,
        BG_ERROR_CONTEXT_UNKNOWN = 1,
        BG_ERROR_CONTEXT_GENERAL_QUEUE_MANAGER = 2,
        BG_ERROR_CONTEXT_QUEUE_MANAGER_NOTIFICATION = 3,
        BG_ERROR_CONTEXT_LOCAL_FILE = 4,
        BG_ERROR_CONTEXT_REMOTE_FILE = 5,
        BG_ERROR_CONTEXT_GENERAL_TRANSPORT = 6,
        BG_ERROR_CONTEXT_REMOTE_APPLICATION = 7
    }

    public enum BG_JOB_ENUM
    {
        BG_JOB_ENUM_CURRENT_USER = 0,
        BG_JOB_ENUM_ALL_USERS = 1
    }

    [Flags]
    public enum BG_JOB_NOTIFICATION_TYPE
    {
        BG_NOTIFY_JOB_TRANSFERRED = 1,
        BG_NOTIFY_JOB_ERROR = 2,
        BG_NOTIFY_DISABLE = 4,
        BG_NOTIFY_JOB_MODIFICATION = 8
    }

    public enum BG_AUTH_SCHEME
    {
        BG_AUTH_SCHEME_BASIC = 1,
        BG_AUTH_SCHEME_DIGEST = 2,
        BG_AUTH_SCHEME_NTLM = 3,
        BG_AUTH_SCHEME_NEGOTIATE = 4,
        BG_AUTH_SCHEME_PASSPORT = 5
    }

    public enum BG_AUTH_TARGET
    {
        BG_AUTH_TARGET_SERVER = 1,
        BG_AUTH_TARGET_PROXY = 2
    }

    public struct _FILETIME
    {
        public uint dwLowDateTime;
        public uint dwHighDateTime;
    }

    public struct _BG_JOB_TIMES
    {
        public _FILETIME CreationTime;
        public _FILETIME ModificationTime;
        public _FILETIME TransferCompletionTime;
    }

    public struct _BG_JOB_PROGRESS
    {
        public ulong BytesTotal;
        public ulong BytesTransferred;
        public uint FilesTotal;
        public uint FilesTransferred;
    }

    public struct BG_BASIC_CREDENTIALS
    {
        public string UserName;
        public string Password;
    }

    public struct BG_AUTH_CREDENTIALS_UNION
    {
        public BG_BASIC_CREDENTIALS Basic;
    }

    public struct BG_AUTH_CREDENTIALS
    {
        public BG_AUTH_TARGET Target;
        public BG_AUTH_SCHEME Scheme;
        public BG_AUTH_CREDENTIALS_UNION Credentials;
    }

    public interface IBackgroundCopyFile
    {
        void GetRemoteName(out string pVal);
        void GetLocalName(out string pVal);
    }

    public interface IEnumBackgroundCopyFiles
    {
        void Next(uint celt, out IBackgroundCopyFile rgelt, out uint pceltFetched);
        void GetCount(out uint puCount);
    }

    public interface IBackgroundCopyError
    {
        void GetError(out BG_ERROR_CONTEXT pContext, out int pCode);
        void GetErrorDescription(uint LanguageId, out string pErrorDescription);
        void GetErrorContextDescription(uint LanguageId, out string pContextDescription);
    }

    public interface IBackgroundCopyJob
    {
        void EnumFiles(out IEnumBackgroundCopyFiles pEnum);
        void Suspend();
        void Resume();
        void Cancel();
        void Complete();
        void GetId(out Guid pVal);
        void GetType(out BG_JOB_TYPE pVal);
        void GetProgress(out _BG_JOB_PROGRESS pVal);
        void GetTimes(out _BG_JOB_TIMES pVal);
        void GetState(out BG_JOB_STATE pVal);
        void GetError(out IBackgroundCopyError ppError);
        void GetErrorCount(out uint Errors);
        void GetOwner(out string pVal);
        void GetDisplayName(out string pVal);
        void SetDescription(string Val);
        void GetDescription(out string pVal);
        void SetPriority(BG_JOB_PRIORITY Val);
        void GetPriority(out BG_JOB_PRIORITY pVal);
        void SetNotifyFlags(BG_JOB_NOTIFICATION_TYPE Val);
        void SetNotifyInterface(object Val);
        void SetMinimumRetryDelay(uint Seconds);
        void SetNoProgressTimeout(uint Seconds);
    }

    public interface IBackgroundCopyJob2 : IBackgroundCopyJob
    {
        void AddFile(string RemoteUrl, string LocalName);
        void SetCredentials(ref BG_AUTH_CREDENTIALS credentials);
    }

    public interface IEnumBackgroundCopyJobs
    {
        void Next(uint celt, out IBackgroundCopyJob rgelt, out uint pceltFetched);
        void GetCount(out uint puCount);
    }

    public interface IBackgroundCopyCallback
    {
        void JobTransferred(IBackgroundCopyJob pJob);
        void JobError(IBackgroundCopyJob pJob, IBackgroundCopyError pError);
        void JobModification(IBackgroundCopyJob pJob, uint dwReserved);
    }

    public interface IBackgroundCopyManager
    {
        void CreateJob(string DisplayName, BG_JOB_TYPE Type, out Guid pJobId, out IBackgroundCopyJob ppJob);
        void GetJob(ref Guid jobID, out IBackgroundCopyJob ppJob);
        void EnumJobs(uint dwFlags, out IEnumBackgroundCopyJobs ppEnum);
    }
}
