using System.Reflection;
using Lorvevex.Replicator.Features;
using Lorvevex.Replicator.Utilities;
using Microsoft.SharePoint.Administration;
using Xunit;

namespace Lorvevex.Replicator.Tests
{
    /// <summary>On the stand-in farm, made as the engine's tests make it.</summary>
    [Collection("Engine")]
    public class VirtualDirectoriesTimerJobTests
    {
        /// <summary>
        /// The virtual directory jobs keep their passwords in their persisted fields, which the farm's
        /// configuration stores with the job, only in the replicator's encrypted form (the form the
        /// replicator database keeps them in); the jobs read them back as given.
        /// </summary>
        [Fact]
        public void JobsKeepTheirPasswordsEncryptedInTheFarmConfiguration()
        {
            SPWebApplication app = SPAdministrationWebApplication.Local;
            RemoveVirtualDirectoriesTimerJob remove = new RemoveVirtualDirectoriesTimerJob(app, "remove", "Central Administration", @"HOST\admin", "Admin-Pass1");
            AddVirtualDirectoriesTimerJob add = new AddVirtualDirectoriesTimerJob(app, "add", "Central Administration", "/data", "/data", "user", "Remote-Pass1", @"HOST\admin", "Admin-Pass1");

            Assert.Equal(Security.EncryptMessage("Admin-Pass1"), Persisted(remove, "_localAdminPassword"));
            Assert.Equal(Security.EncryptMessage("Admin-Pass1"), Persisted(add, "_localAdminPassword"));
            Assert.Equal(Security.EncryptMessage("Remote-Pass1"), Persisted(add, "_password"));
            Assert.Equal("Admin-Pass1", remove.LocalAdminPassword);
            Assert.Equal("Admin-Pass1", add.LocalAdminPassword);
            Assert.Equal("Remote-Pass1", add.Password);
        }

        private static string Persisted(SPJobDefinition job, string name)
        {
            FieldInfo field = job.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(field.IsDefined(typeof(PersistedAttribute), false));
            return (string)field.GetValue(job);
        }
    }
}
