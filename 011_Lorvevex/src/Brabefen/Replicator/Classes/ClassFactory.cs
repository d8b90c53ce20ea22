/*
 * Keeps a lazily built, process-wide map from class ids to type name strings, read from the
 * getClasses stored procedure in the replicator configuration database, and answers lookups in
 * both directions. GetEntityType and GetClassId build the map on first use through Initialize,
 * which fills it under a lock. After that, both read the shared map without locking, and nothing
 * in this class refreshes or clears it.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Microsoft.ApplicationBlocks.Data;
using Lorvevex.Common.Databases;
using Lorvevex.Replicator;

namespace Brabefen.Replicator.Classes
{
    public class ClassFactory
    {
        #region Private fields
        /// <summary>
        /// Null until Initialize completes; once set it is only read, so every later lookup sees
        /// the same entries.
        /// </summary>
        private static Dictionary<Guid, string> _classMappings = null;
        private static object _initLock = new object();
        #endregion

        #region Methods

        #region Initialize
        internal static void Initialize()
        {
            lock (_initLock)
            {
                // Checked again inside the lock so that threads which all saw null outside it run
                // the query only once.
                if (_classMappings == null)
                {
                    // The field is assigned only after the map is filled, so a caller outside the
                    // lock never sees a partially filled map.
                    var classMappings = new Dictionary<Guid, string>();

                    using (Lorvevex.Replicator.Replicator rep = new Lorvevex.Replicator.Replicator())
                    {
                        // The stored procedure is run under the admin identity; the revert below
                        // runs whether or not an exception is thrown.
                        rep.Impersonator.ImpersonateAdmin();
                        try
                        {

                        var cnn = rep.ReplicatorConnection.ReplicatorConfigDatabase.Connection;

                        SqlDataReader reader = SqlHelper.ExecuteReader(cnn, System.Data.CommandType.StoredProcedure, "getClasses");
                       
                        if (reader != null)
                        {
                            while (reader.Read())
                            {
                                Guid seriesID = new Guid(reader["Id"].ToString());
                                string fullClassName = reader["FullName"].ToString();
                                // When ids repeat, the first row read wins; later rows are skipped
                                // instead of making Add throw.
                                if (!classMappings.ContainsKey(seriesID))
                                {
                                    classMappings.Add(seriesID, fullClassName);
                                }
                            }
                        }

                        }
                        finally
                        {
                            rep.Impersonator.RevertToPreviousIdentity();
                        }
                    }

                    _classMappings = classMappings;
                }
            }
        }
        #endregion

        #region GetEntityType
        internal static Type GetEntityType(Guid ClassId)
        {
            Type classType = null;
            // The unlocked check is only a shortcut; Initialize repeats it under the lock.
            if (_classMappings == null)
            {
                Initialize();
            }

            if (_classMappings != null)
            {
                // An id absent from the map gives a null type.
                string fullClassName;
                _classMappings.TryGetValue(ClassId, out fullClassName);

                if (!string.IsNullOrEmpty(fullClassName))
                {
                    // A name like "Ns.Widget, WidgetLib" splits into the type name "Ns.Widget" and
                    // the assembly part " WidgetLib", which is loaded and searched. Parts after
                    // the second, such as a version, are not passed on. A name without a comma
                    // goes to Type.GetType, which looks only in the calling assembly and mscorlib.
                    string[] classNameSplit = fullClassName.Split(',');

                    if (classNameSplit.Length > 1)
                    {
                        Assembly assem = Assembly.Load(classNameSplit[1]);
                        // Assembly.GetType returns null rather than throwing when the assembly has
                        // no such type.
                        classType = assem.GetType(classNameSplit[0]);
                    }
                    else
                    {
                        classType = Type.GetType(fullClassName);
                    }
                }
            }

            return classType;
        }
        #endregion

        #region GetCLassId
        internal static Guid GetClassId(string FullName)
        {
            Guid id = Guid.Empty;
             
            if (_classMappings == null)
            {
                Initialize();
            }

            if (_classMappings != null)
            {
                // A linear scan that compares the stored strings exactly and case-sensitively.
                // With no match, the key of the default pair, Guid.Empty, is returned. If two ids
                // share one name, the result is whichever entry the dictionary enumerates first.
                id = _classMappings.FirstOrDefault(classMapping => classMapping.Value.Equals(FullName)).Key;
            }

            return id;
        }
        #endregion

        #endregion
    }
}
