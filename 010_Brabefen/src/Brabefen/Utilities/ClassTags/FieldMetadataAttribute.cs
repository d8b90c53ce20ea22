/*
 * A read-only attribute carrying three strings, the field value type, connector type and version,
 * fixed once by its constructor. MEFHelper reads it from a type and keys its results by
 * FieldValueType, so two tagged types sharing one FieldValueType make its Dictionary.Add throw.
 */
namespace Brabefen.Utilities.ClassTags
{
    using System;

    /// <summary>
    /// Inherited = false means a derived class does not see its base class's tag, so each class
    /// that should be found needs its own attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Interface, AllowMultiple = true, Inherited = false)]
    public class FieldMetadataAttribute : Attribute
    {
        private enum ConnectionType
        {
            SharePoint
        }

        private string _FieldValueType = string.Empty;
        private string _ConnectorType = string.Empty;
        private string _Version = string.Empty;

        public FieldMetadataAttribute(string FieldValueType, string ConnectorType, string Version)
        {
            _FieldValueType = FieldValueType;
            _ConnectorType = ConnectorType;
            _Version = Version;
        }

        public string FieldValueType
        {
            get { return _FieldValueType; }
        }

        public string ConnectorType
        {
            get { return _ConnectorType; }
        }

        public string Version
        {
            get { return _Version; }
        }
    }
}
