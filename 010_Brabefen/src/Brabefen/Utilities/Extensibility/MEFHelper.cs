namespace Brabefen.Utilities.Extensibility
{
    using Brabefen.Replicator;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using Brabefen.Utilities.ClassTags;

    /// <summary>
    /// assists with finding the right field value class in the assemblies of a folder.
    /// </summary>
    public class MEFHelper
    {
        /// <summary>
        /// Retrieves the field extension methods.
        /// </summary>
        /// <param name="AssemblySearchPath">The assembly search path.</param>
        /// <param name="SearchFilter">The search filter.</param>
        /// <param name="SearchType">Type of the search.</param>
        /// <returns></returns>
        public Dictionary<string, MEFLookupInfo> GetFieldExtensionMethods(string AssemblySearchPath, string SearchFilter,
            Type SearchType)
        {
            Dictionary<string, MEFLookupInfo> foundMEFMethods = new Dictionary<string, MEFLookupInfo>();

            DirectoryInfo dirInfo = new DirectoryInfo(AssemblySearchPath);
            foreach (FileInfo file in dirInfo.GetFiles(SearchFilter))
            {
                try
                {
                    Assembly currAssembly = Assembly.GetExecutingAssembly();
                    // The running assembly is reused rather than loaded again from its own file.
                    if (Assembly.GetExecutingAssembly().Location != file.FullName)
                    {
                        currAssembly = Assembly.LoadFile(file.FullName);
                    }

                    foreach (Type ObjectType in currAssembly.GetTypes())
                    {
                        if (SearchType.IsAssignableFrom(ObjectType) && ObjectType != SearchType)
                        {
                            MemberInfo memberInfo = ObjectType;

                            try
                            {
                                // Classes with no attributes throw IndexOutOfRangeException here
                                // and are skipped. A class whose first attribute is of another
                                // type is also skipped.
                                FieldMetadataAttribute att = memberInfo.GetCustomAttributes(false).GetValue(0) as FieldMetadataAttribute;
                                if (att != null)
                                {
                                    MEFLookupInfo mli = new MEFLookupInfo();
                                    mli.Key = att.FieldValueType;
                                    mli.AssemblyName = file.FullName;
                                    mli.ClassName = ObjectType.FullName;
                                    foundMEFMethods.Add(att.FieldValueType, mli);
                                }
                            }
                            catch (IndexOutOfRangeException)
                            { //attribute missing, abort this type member type.
                            }
                        }
                    }
                }
                catch (BadImageFormatException)
                {
                    //its a file we dont need to look at
                }
            }
            return foundMEFMethods;
        }
    }
}
