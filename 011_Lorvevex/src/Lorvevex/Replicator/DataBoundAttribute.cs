/*
 * Marks a class or field at most once, optionally carrying a column name that stays null when the
 * parameterless constructor is used.
 */
using System;

namespace Lorvevex.Replicator
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Class, AllowMultiple = false)]
    internal class DataBoundAttribute : Attribute
    {
        private string _columnName = null;
        public DataBoundAttribute()
        {
            
        }
        public DataBoundAttribute(string ColumnName)
        {
            _columnName = ColumnName;
        }

        public string ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }
    }
}
