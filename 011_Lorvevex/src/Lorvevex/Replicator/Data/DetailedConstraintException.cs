using System;
using System.Data;
using System.Runtime.Serialization;
using System.Text;

namespace Lorvevex.Replicator.Data
{
    /// <summary>
    /// A ConstraintException raised while loading a typed table, whose message also names the
    /// table and lists the rows in error with their errors, so the log shows which rows broke
    /// which constraint.
    /// </summary>
    [Serializable]
    public class DetailedConstraintException : ConstraintException
    {
        public DetailedConstraintException(string Message, DataTable Table, ConstraintException InnerException)
            : base(describe(Message, Table), InnerException)
        {
        }

        protected DetailedConstraintException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        private static string describe(string Message, DataTable Table)
        {
            StringBuilder details = new StringBuilder(Message);
            if (Table != null)
            {
                details.AppendFormat("{0}Table: {1}", Environment.NewLine, Table.TableName);
                foreach (DataRow row in Table.GetErrors())
                {
                    details.AppendFormat("{0}Row {1}: {2}", Environment.NewLine, Table.Rows.IndexOf(row), row.RowError);
                    foreach (DataColumn column in row.GetColumnsInError())
                    {
                        details.AppendFormat("{0}  {1}: {2}", Environment.NewLine, column.ColumnName, row.GetColumnError(column));
                    }
                }
            }
            return details.ToString();
        }
    }
}
