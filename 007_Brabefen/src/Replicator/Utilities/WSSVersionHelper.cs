/*
 * Detects the SharePoint major version of the local farm and uses it to choose which
 * version-specific assembly to load. It then creates types and reads or writes members on them by
 * reflection. GetMajorVersion casts the farm build's major number to SharePointVersion and folds
 * 16 into MSF15. SharePointVersionNumber yields an empty Version if the build cannot be read.
 * CreateInstance, GetPropertyValue, SetPropertyValue and CallMethod all rethrow the inner
 * exception of a reflection error, so callers see the underlying error.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Brabefen.Replicator.Entities;

namespace Brabefen.Replicator.Utilities
{
    public class WSSVersionHelper
    {
        internal static string BRABEFEN_REPLICATOR_WSS40_ASSEMBLY_NAME = "Brabefen.Replicator.WSS40";
        public static string BRABEFEN_REPLICATOR_MSF15_ASSEMBLY_NAME = "Brabefen.Replicator.MSF15";
        internal static string LORVEVEX_REPLICATOR_ASSEMBLY_NAME = "Lorvevex.Replicator";
        internal static string BRABEFEN_ENTITYOPERATIONS_SOM_ASSEMBLY_NAME = "Brabefen.Connections.SOM";

        public enum SharePointVersion
        {
            WSS30 = 12,
            MSF40 = 14,
            MSF15 = 15,
            MSF16 = 16
        }

        public static SharePointVersion GetMajorVersion
        {
            get
            {
                // Example: a 15.x build gives MSF15, and a 16.x build gives 16, which is reported
                // as MSF15. An empty Version has Major 0, which is none of the named values.
                SharePointVersion sharePointVersion = (SharePointVersion)SharePointVersionNumber.Major;
                //When running on demand discover on a on-prem target
                if (sharePointVersion == SharePointVersion.MSF16)
                {
                    sharePointVersion = SharePointVersion.MSF15;
                }
                return sharePointVersion;
            }
        }

        public static Version SharePointVersionNumber
        {
            get
            {
                Version tempVersion = new Version();
                //65585 - WSPBuilder creates the "_wpresources_" dif which causes the SPFarm.Local.BuildVersion property to throw errors referencing '\13\TEMPLATE\LAYOUTS\1033\viewpage.aspx' not found. We trap the error and
                //continue. We do not care if it fails since than we assume the version to be WSS30 anyway since that one is the only version that throws this error
                try
                {
                    tempVersion = SPFarm.Local.BuildVersion;
                }
                catch { }
                return tempVersion;
            }
        }


        /// <summary>
        /// Every result other than WSS30, including an unnamed value, loads the WSS40 assembly;
        /// only WSS30 loads the other replicator assembly.
        /// </summary>
        public static System.Reflection.Assembly GetAssembly()
        {
            if (GetMajorVersion != SharePointVersion.WSS30)
            {
                return System.Reflection.Assembly.Load(BRABEFEN_REPLICATOR_WSS40_ASSEMBLY_NAME);
            }
            else
            {
                return System.Reflection.Assembly.Load(LORVEVEX_REPLICATOR_ASSEMBLY_NAME);
            }
        }

        public static System.Reflection.Assembly GetMSF15Assembly()
        {
            return System.Reflection.Assembly.Load(BRABEFEN_REPLICATOR_MSF15_ASSEMBLY_NAME);
        }

        public static object CreateInstance(string TypeName)
        {
            return CreateInstance(TypeName, String.Empty, null);
        }

        public static object CreateInstance(string TypeName, params object[] args)
        {
            return CreateInstance(TypeName, String.Empty, args);
        }

        /// <summary>
        /// An empty AssemblyName means the version-chosen assembly from GetAssembly. Any TypeName
        /// containing the Connections.SOM namespace text overrides either choice with that
        /// assembly. The binding flags allow non-public constructors.
        /// </summary>
        public static object CreateInstance(string TypeName, string AssemblyName, params object[] args)
        {
            Assembly assembly = null;

            if (string.IsNullOrEmpty(AssemblyName))
            {
                assembly = GetAssembly();
            }
            else
            {
                assembly = Assembly.Load(AssemblyName);
            }

            if (TypeName.Contains("Brabefen.Connections.SOM"))
                assembly = Assembly.Load(BRABEFEN_ENTITYOPERATIONS_SOM_ASSEMBLY_NAME);

            Type newType = assembly.GetType(TypeName);

            try
            {
                return Activator.CreateInstance(newType, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);

            }
            catch (Exception ex)
            {
                // Rethrowing the inner exception surfaces the constructor's own error instead of
                // the reflection wrapper, but its original stack trace is lost.
                if (ex.InnerException != null)
                    throw ex.InnerException;
                else
                    throw;
            }
        }

        /// <summary>
        /// Returns default(T) when no public or non-public instance property of that name exists;
        /// the cast to T throws if the value is of another type.
        /// </summary>
        public static T GetPropertyValue<T>(Object Object, string PropertyName)
        {
            T ret;

            ret = default(T);

            PropertyInfo pInfo = Object.GetType().GetProperty(PropertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            if (pInfo != null)
            {
                try
                {
                    ret = (T)pInfo.GetValue(Object, null);
                }
                catch (System.Reflection.TargetInvocationException ex)
                {
                    if (ex.InnerException != null)
                        throw ex.InnerException;
                    else
                        throw;
                }
            }

            return ret;
        }

        /// <summary>
        /// Looks up public or non-public instance properties by name and unwraps exceptions thrown
        /// by the setter.
        /// </summary>
        public static void SetPropertyValue<T>(Object Object, string PropertyName, T Value)
        {
            PropertyInfo pInfo = Object.GetType().GetProperty(PropertyName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            try
            {
                pInfo.SetValue(Object, Value, null);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                    throw ex.InnerException;
                else
                    throw;
            }
        }

        public static object CallMethod(object Object, string MethodName, params object[] args)
        {
            return CallMethod(Object, Object.GetType(), MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, args);
        }

        /// <summary>
        /// Takes the type and binding flags from the caller. The first overload passes the object's
        /// own type with public and non-public instance flags.
        /// </summary>
        public static object CallMethod(object Object, Type type, string MethodName, BindingFlags flags, params object[] args)
        {
            MethodInfo mInfo = type.GetMethod(MethodName, flags);
            try
            {
                return mInfo.Invoke(Object, args);
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                if (ex.InnerException != null)
                    throw ex.InnerException;
                else
                    throw;
            }
        }
    }
}
