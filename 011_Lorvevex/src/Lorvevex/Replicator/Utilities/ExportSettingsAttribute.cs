using System;
using System.Diagnostics.CodeAnalysis;


namespace Lorvevex.Replicator.Utilities
{
    /// <summary>
    /// Allowed on classes and properties only, and once per target, because AllowMultiple stays at
    /// its default of false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
    public class ExportSettingsAttribute : System.Attribute
    {

        //Hook for whether or not we are dealing with a collection or XMLserializable
        public enum ExportableObjectType { Object, Collection };
        /// <summary>
        /// Left unset, this is Object, the first enum member.
        /// </summary>
        private ExportableObjectType _ObjectType;

        public ExportableObjectType ObjectType
        {
            get {return _ObjectType;}
            set {_ObjectType = value;}
        }

        //This should be unique to this class..
        // for a collection then, it should be unic across only the serializable
        // object .. if you have collections in collections, shouldnt use this value at all
        private string _Name;
        /// <summary>
        /// Null until set. Nothing here checks that it is unique.
        /// </summary>
        public string XMLFriendlyName
        {
            get { return _Name; }
            set { _Name = value; }
        }

        /// <summary>
        /// Implies that during Export and Import, the Export.. it wont deserialize the fields included in the AttributeSet
        /// </summary>
        public enum Direction { Export, Import, Both };
        
        //default to Both, such that there is no traversal at Import and Export, such that its just simple xml serialization
        // as it exists today
        private Direction _direction = Direction.Both;

        public Direction SettingsDirection
        {
            get
            {
                return _direction;
            }
            set { _direction = value; }
        }

        

        public ExportSettingsAttribute()
        {
 
        }



    }
}
