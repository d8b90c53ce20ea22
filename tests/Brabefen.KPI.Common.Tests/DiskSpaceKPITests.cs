using System;
using System.IO;
using Brabefen.KPI;
using Brabefen.KPI.Common;
using Brabefen.KPI.Contracts.Configuration;
using Xunit;

namespace Brabefen.KPI.Common.Tests
{
    public class DiskSpaceKPITests
    {
        /// <summary>
        /// Free space below the minimum fails, below the maximum warns, otherwise passes; a folder
        /// that does not exist fails the Folder scope but not the Volume scope.
        /// </summary>
        [Fact]
        public void FreeSpaceIsGradedAgainstTheThresholdsAndAMissingFolderFails()
        {
            string temp = Path.GetTempPath();
            DiskSpaceKPI kpi = new DiskSpaceKPI { FileSystemPath = temp, PathScope = FileSystemScope.Folder };

            kpi.MinimumThreshold = 0; kpi.MaximumThreshold = 0;
            Assert.Equal(KPIStatus.Pass, kpi.Evaluate(k => true).Status);
            kpi.MinimumThreshold = 0; kpi.MaximumThreshold = int.MaxValue;
            Assert.Equal(KPIStatus.Warning, kpi.Evaluate(k => true).Status);
            kpi.MinimumThreshold = int.MaxValue;
            Assert.Equal(KPIStatus.Fail, kpi.Evaluate(k => true).Status);

            kpi.MinimumThreshold = 0; kpi.MaximumThreshold = 0;
            kpi.FileSystemPath = Path.Combine(temp, Guid.NewGuid().ToString());
            Assert.Equal(KPIStatus.Fail, kpi.Evaluate(k => true).Status);
            kpi.PathScope = FileSystemScope.Volume;
            Assert.Equal(KPIStatus.Pass, kpi.Evaluate(k => true).Status);
        }
    }
}
