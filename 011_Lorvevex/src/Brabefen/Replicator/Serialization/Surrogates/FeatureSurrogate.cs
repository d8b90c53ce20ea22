/*
 * Serialization surrogate that copies a FeaturesEntity to and from the stored Features shape: a
 * site collection feature list, a web feature list and three boolean flags, each under its own
 * key. Reading builds a new FeaturesEntity rather than filling the object the formatter passes in.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections;
using Brabefen.Replicator.Entities;


namespace Brabefen.Replicator.Serialization.Surrogates
{
    class FeatureSurrogate : ISerializationSurrogate
    {
        #region Constants

        private const string SCFEATURELIST = "_scFeatureList";
        private const string WEBFEATURELIST = "_webFeatureList";
        private const string INCLUDEHIDDEN = "_includeHidden";
        private const string INCLUDESCFEATURES = "_includeSiteCollectionFeatures";
        /// <summary>
        /// Key case must match the stored data exactly; this key starts with a capital L, unlike
        /// the others.
        /// </summary>
        private const string LOCKEVENTS = "_LockEvents";

        #endregion

        #region ISerializationSurrogate Members

        public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
        {
            info.FullTypeName = "Lorvevex.Replicator.SharePointEntities.Features";
            info.AssemblyName = "Lorvevex.Replicator";

            FeaturesEntity features = (FeaturesEntity)obj;
            info.AddValue(SCFEATURELIST, features.SCFeatureList);
            info.AddValue(WEBFEATURELIST, features.WebFeatureList);
            info.AddValue(INCLUDEHIDDEN, features.IncludeHidden);                   
            info.AddValue(INCLUDESCFEATURES, features.IncludeSiteCollectionFeatures);
            info.AddValue(LOCKEVENTS, features.LockEvents);
        }

        public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
        {
            FeaturesEntity features = new FeaturesEntity();
            // Both lists come back typed only as IList, and a stored null gives a null list.
            features.SCFeatureList = (IList)info.GetValue(SCFEATURELIST, typeof(IList));
            features.WebFeatureList = (IList)info.GetValue(WEBFEATURELIST, typeof(IList));
            // GetBoolean throws SerializationException when a key is absent, so all three flags
            // must be present in the data.
            features.IncludeHidden = info.GetBoolean(INCLUDEHIDDEN);
            features.IncludeSiteCollectionFeatures = info.GetBoolean(INCLUDESCFEATURES);
            features.LockEvents = info.GetBoolean(LOCKEVENTS);

            return features;
        }

        #endregion
    }

}
