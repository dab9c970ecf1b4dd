using System;
using System.Collections.Generic;

namespace Garmerio.Core.Models
{
    public class QueryParameter
    {
        // compare a column of the entity
        public string Field { get; set; }
        public QueryOperator Operator { get; set; }
        public object Value { get; set; }

        // keep only entities of this class (Operator EqualTo or NotEqualTo)
        public Type Type { get; set; }

        // groups of criteria
        public List<QueryParameter> AndGroup { get; set; }
        public List<QueryParameter> OrGroup { get; set; }

        // compare with a related object
        public Type RelatedObject { get; set; }
        public string RelatedField { get; set; }
        public RelatedOperator RelatedOperator { get; set; }
        public string LineageField { get; set; }
        public List<QueryParameter> RelatedParameters { get; set; }

        // related object's field => name of the column it is selected as
        public Dictionary<string, string> SelectFields { get; set; }

        // the SQL written between the field and its value
        public string OperationString
        {
            get
            {
                switch (Operator)
                {
                    case QueryOperator.NotEqualTo: return "!=";
                    case QueryOperator.GreaterThan: return ">";
                    case QueryOperator.GreaterThanOrEqualTo: return ">=";
                    case QueryOperator.LessThan: return "<";
                    case QueryOperator.LessThanOrEqualTo: return "<=";
                    case QueryOperator.Like: return " LIKE ";
                    case QueryOperator.NotLike: return " NOT LIKE ";
                    case QueryOperator.IsNull: return " IS NULL";
                    case QueryOperator.IsNotNull: return " IS NOT NULL";
                    // the value is any one of the values given
                    case QueryOperator.ContainsAny: return " IN (";
                    // the array holds all the values given, in their order
                    case QueryOperator.ContainsAll: return Value is Array values && values.Length > 1 ? " = CONCAT_WS(N'|', " : " IN (";
                    default: return "=";
                }
            }
        }
    }

    public class ListSettings
    {
        public int Start { get; set; }
        public int Skip { get; set; }
        public int? Take { get; set; }
        public int PageSize { get; set; } = 10;
        public string Sort { get; set; }
        public bool SortAsc { get; set; }
        public bool UseListMode { get; set; } = true;
    }

    public class ListResult<T>
    {
        public IEnumerable<T> Content { get; set; }
        public IEnumerable<SearchResult> SearchResults { get; set; }
        public int TotalResults { get; set; }
    }

    public class SearchField
    {
        // the property's name in lower case
        public string Field { get; set; }
        // only for this class and its subclasses, when set
        public Type Type { get; set; }
        public int Weight { get; set; } = 1;
    }

    public class SearchResult
    {
        public DataEntity Entity { get; set; }
        public int Score { get; set; }
    }

    public class UniqueValue<T>
    {
        public T Value { get; set; }
    }

    public class AuthResult<T> where T : User
    {
        public T User { get; set; }
        public AccessToken AccessToken { get; set; }
    }

    public class ActivityResult
    {
        public Dictionary<DateTime, int> Counts { get; set; }
    }
}
