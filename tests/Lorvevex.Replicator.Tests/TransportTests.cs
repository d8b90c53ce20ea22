/*
 * Exercises Transport and BITSHelpers on background copy jobs created through
 * BackgroundCopyManager. Jobs are named "Lorvevex Replication Package - " followed by a GUID,
 * sometimes followed by " - " and a date. The tests check three things: cancelling a job by its
 * id, an upload finding an existing job named for the same package and returning that job's id,
 * and GetJobStats reading the package GUID from a name whose date contains hyphens.
 */
using System;
using System.IO;
using Lorvevex.Replicator.Utilities;
using Lorvevex.Replicator.Utilities.BITS;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>
    /// Package transfers through the BITS helpers, on the BITS stand-in's jobs.
    /// </summary>
    public class TransportTests
    {
        [Fact]
        public void CancelTransferCancelsTheJob()
        {
            Guid id;
            IBackgroundCopyJob job;
            // The job gets a download file from a local URL on port 1 to a temp cab path.
            // CancelTransfer is given only the job id.
            new BackgroundCopyManager().CreateJob("Lorvevex Replication Package - " + Guid.NewGuid(), BG_JOB_TYPE.BG_JOB_TYPE_DOWNLOAD, out id, out job);
            ((IBackgroundCopyJob2)job).AddFile("http://127.0.0.1:1/package.cab", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".cab"));

            new Transport().CancelTransfer(id);

            BG_JOB_STATE state;
            job.GetState(out state);
            // The state is read back from the job object that creation returned.
            Assert.Equal(BG_JOB_STATE.BG_JOB_STATE_CANCELLED, state);
        }

        /// <summary>
        /// A package's job that is gone is taken over by another job of the same package, whose
        /// id the transfer then returns.
        /// </summary>
        [Fact]
        public void TransferWithAMissingJobReturnsTheSimilarJobOfItsPackage()
        {
            Guid package = Guid.NewGuid();
            Guid similar;
            IBackgroundCopyJob job;
            // This job's name holds the package GUID and the current time. UploadFile is then
            // called with a new first GUID but the same package GUID, and is expected to return
            // this job's id.
            new BackgroundCopyManager().CreateJob("Lorvevex Replication Package - " + package + " - " + DateTime.Now, BG_JOB_TYPE.BG_JOB_TYPE_UPLOAD, out similar, out job);

            Guid id = new BITSHelpers().UploadFile(Guid.NewGuid(), package, string.Empty, string.Empty, Path.Combine(Path.GetTempPath(), package + ".cab"),
                "http://127.0.0.1:1/package.cab", BG_JOB_PRIORITY.BG_JOB_PRIORITY_NORMAL, BITSHelpers.BitsAuthentication.NTLM);

            Assert.Equal(similar, id);
        }

        [Fact]
        public void JobStatsReadTheQueueItemIdBeforeAHyphenatedDate()
        {
            Guid package = Guid.NewGuid();
            Guid id;
            IBackgroundCopyJob job;
            // The date part here is hyphenated, like the GUID before it. The expected QueueItemId
            // is the package GUID.
            new BackgroundCopyManager().CreateJob("Lorvevex Replication Package - " + package + " - 2024-05-06 07:08:09", BG_JOB_TYPE.BG_JOB_TYPE_UPLOAD, out id, out job);

            Assert.Equal(package, new BITSHelpers().GetJobStats("engine", id).QueueItemId);
        }
    }
}
