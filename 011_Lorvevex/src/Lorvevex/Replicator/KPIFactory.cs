/*
 * Builds KPI, alert trigger and alert channel objects by loading an assembly by name, looking up a
 * type by its full name and creating it through its public parameterless constructor. Each
 * overload that takes extra arguments first calls the shorter one, then copies those arguments
 * onto the new object's properties. Only CreateKPI supplies a default assembly when none is given.
 */
using System.Reflection;

using Brabefen.KPI;
using Brabefen.KPI.Alerts;
using Brabefen.KPI.Alerts.Channels;
using Brabefen.KPI.Alerts.Triggers;

namespace Lorvevex.Replicator
{
    public class KPIFactory
    {
        public static IKPI CreateKPI(string AssemblyName, string TypeName, bool Enabled, string Name, bool TreatFailsAsWarnings, string OwnerID, System.Guid ContainerID)
        {
            // Delegates to the full overload with KPIResultantType1 as the resultant type.
            return CreateKPI(AssemblyName, TypeName, Enabled, Name, TreatFailsAsWarnings, OwnerID, ContainerID, KPIResultantType.KPIResultantType1);
        }

        public static IKPI CreateKPI(string AssemblyName, string TypeName, bool Enabled, string Name, bool TreatFailsAsWarnings, string OwnerID, System.Guid ContainerID, KPIResultantType ResultantType)
        {
            // The properties are assigned after construction, so any value the KPI type's own
            // constructor set for them is replaced.
            IKPI kpi = CreateKPI(AssemblyName, TypeName);
            kpi.Enabled = Enabled;
            kpi.Name = Name;           
            kpi.TreatFailsAsWarnings = TreatFailsAsWarnings;
            kpi.ResultantType = ResultantType;
            kpi.OwnerId = OwnerID;
            kpi.ContainerId = ContainerID;
                        
            return kpi;
        }

        public static IKPI CreateKPI(string AssemblyName, string TypeName)
        {
            if(string.IsNullOrEmpty(AssemblyName))
            {
                // The type name is compared case-insensitively; only a type named
                // Brabefen.KPI.KPISet falls back to the Brabefen.KPI assembly, and every other
                // type falls back to Brabefen.KPI.Common.
                if (TypeName.ToLower().Equals("Brabefen.KPI.KPISet".ToLower()))
                {
                    AssemblyName = "Brabefen.KPI";
                }
                else
                {
                    AssemblyName = "Brabefen.KPI.Common";
                }
            }
            // Assembly.Load throws when the assembly cannot be found. A missing type makes GetType
            // return null, so CreateInstance then throws ArgumentNullException, and a type that
            // does not implement IKPI fails the cast with InvalidCastException.
            Assembly assembly = Assembly.Load(AssemblyName);
            System.Type type = assembly.GetType(TypeName);
            IKPI kpi = (IKPI)System.Activator.CreateInstance(type);  

            return kpi;
        }

        public static IKPIAlertTrigger CreateKPIAlertTrigger(string assemblyName, string typeName, string name)
        {
            IKPIAlertTrigger KPIAlertTrigger = CreateKPIAlertTrigger(assemblyName, typeName);
            KPIAlertTrigger.Name = name;

            return KPIAlertTrigger;
        }

        public static IKPIAlertTrigger CreateKPIAlertTrigger(string assemblyName, string typeName)
        {
            // Unlike CreateKPI, neither this method nor CreateKPIAlertChannel chooses a fallback
            // assembly, so a null name makes Assembly.Load throw ArgumentNullException.
            Assembly assembly = Assembly.Load(assemblyName);
            System.Type type = assembly.GetType(typeName);
            IKPIAlertTrigger KPIAlertTrigger = (IKPIAlertTrigger)System.Activator.CreateInstance(type);

            return KPIAlertTrigger;
        }

        public static IKPIAlertChannel CreateKPIAlertChannel(string assemblyName, string typeName, string name)
        {
            IKPIAlertChannel KPIAlertChannel = CreateKPIAlertChannel(assemblyName, typeName);
            KPIAlertChannel.Name = name;

            return KPIAlertChannel;
        }

        public static IKPIAlertChannel CreateKPIAlertChannel(string assemblyName, string typeName)
        {
            Assembly assembly = Assembly.Load(assemblyName);
            System.Type type = assembly.GetType(typeName);
            IKPIAlertChannel KPIAlertChannel = (IKPIAlertChannel)System.Activator.CreateInstance(type);

            return KPIAlertChannel;
        }
    }
}
