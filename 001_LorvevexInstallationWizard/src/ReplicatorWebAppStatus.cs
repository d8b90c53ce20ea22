/*
 * Holds one web application's deployment state for display: its URL, its name, an enabled flag and
 * two integer status values. Every property stores and returns its value as set, with no
 * validation. The default constructor leaves the strings null, the flag false and the integers
 * zero until a caller fills them in.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraWizard;
using Brabefen.Licensing;
using Microsoft.SharePoint.Administration;
using System.Management;
using System.Resources;
using System.ServiceProcess;
using System.Windows.Forms;
using Lorvevex.Replicator;
namespace Lorvevex.InstallationWizard
{
    #region ReplicatorWebAppStatus Class   
    public class ReplicatorWebAppStatus
    {        
        /// <summary>
        /// Stored as an int rather than a bool, so it can hold more than two states. The shown code
        /// gives no meaning to any particular value.
        /// </summary>
        private int solutionDeployed;
        private int virtualDirectoriesCreated;
        private bool enabled;
        private string url;
        private string name;

        public ReplicatorWebAppStatus()
        {
        }
        
        public int SolutionDeployed
        {
            get
            {
                return this.solutionDeployed;
            }

            set
            {
                this.solutionDeployed = value;
            }
        }

        public int VirtualDirectoriesCreated
        {
            get
            {
                return this.virtualDirectoriesCreated;
            }

            set
            {
                this.virtualDirectoriesCreated = value;
            }
        }

        public bool Enabled
        {
            get
            {
                return this.enabled;
            }

            set
            {
                this.enabled = value;
            }
        }

        public string Url
        {
            get
            {
                return this.url;
            }

            set
            {
                this.url = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }

            set
            {
                this.name = value;
            }
        }
    }
    #endregion
}
