/*
 * Parses one sort key of an $orderby value into a field name and direction and formats it back.
 * The string constructor splits on spaces, takes the first word as FieldName and an optional
 * second word as the direction; ToString writes both, always including the direction.
 */
using System;
using System.Linq;
using System.ServiceModel;

namespace Nordetra.ServiceModel.Query
{
    public enum SortDirection
    {
        Ascending = 0,
        Descending = 1
    }

    public class OrderByClause
    {
        public string FieldName;
        public SortDirection Direction;

        #region Constructors

        public OrderByClause() { }

        #endregion

        #region Methods

        /// <summary>
        /// Matches asc or desc ignoring case, so DESC and Desc both give Descending; any other word
        /// throws a FaultException.
        /// </summary>
        private void parseDirection(string toParse)
        {
            if (string.Compare(toParse, "asc", StringComparison.InvariantCultureIgnoreCase) == 0)
                this.Direction = SortDirection.Ascending;
            else if (string.Compare(toParse, "desc", StringComparison.InvariantCultureIgnoreCase) == 0)
                this.Direction = SortDirection.Descending;
            else
                throw new FaultException("Could not parse SortDirection. Must be 'asc' or 'desc'.");
        }

        /// <summary>
        /// Reached only for enum values outside the two named ones, such as a cast integer.
        /// </summary>
        private string directionToString()
        {
            switch (this.Direction)
            {
                case SortDirection.Ascending: return "asc";
                case SortDirection.Descending: return "desc";
                default:
                    throw new FaultException("Error converting Direction to string.  Direction must be SortDirection.Ascending or SortDirection.Descending.");
            }
        }

        #endregion

        public OrderByClause(string clauseComponent)
        {
            // expects one of these formats: "field", "field asc", or "field desc", "field ASC".  Other formats throw exceptions.

            string[] subStrings = clauseComponent.Trim().Split(' ');
            // Dropping empty pieces lets repeated spaces pass: 'name  desc' splits to name, an
            // empty string and desc, and leaves name and desc.
            string[] split = (from x in subStrings
                              where !string.IsNullOrWhiteSpace(x)
                              select x).ToArray();

            // Ascending is the default when no direction word follows the field name.
            this.Direction = SortDirection.Ascending;

            // An empty or blank component leaves no pieces and throws; three words such as 'a b c'
            // throw too.
            if (split.Length < 1)
                throw new FaultException("Too few segments returned from clauseComponent.Split()");
            else if (split.Length > 2)
                throw new FaultException("Too many segments returned from clauseComponent.Split()");

            this.FieldName = split[0];

            if (split.Length == 2)
                this.parseDirection(split[1]);
        }

        public override string ToString()
        {
            return string.Format("{0} {1}", this.FieldName, this.directionToString());
        }
    }
}
