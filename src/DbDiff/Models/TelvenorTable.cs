/*
 * Describes a table for DbDiff to compare. GetTable fills every property; GetDbTable fills only
 * Columns.
 */
using System.Collections.Generic;

namespace Telvenor.Helper.DbDiff.Models
{
    public class TelvenorTable
    {
        public string TableName { get; set; }
        public string Sql { get; set; }

        public List<TelvenorColumn> Columns { get; set; }
        public bool IsModelBase { get; set; }
        public bool IsModelCoreBase { get; set; }


    }
}
