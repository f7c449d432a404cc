/*
 * Holds the sort keys of an $orderby value in order. The string constructor builds one
 * OrderByClause per non-blank comma-separated piece, and ToString joins the clauses back with a
 * comma and space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Nordetra.ServiceModel.Query
{
    public class OrderByOption : List<OrderByClause>
    {
        #region Constructors

        public OrderByOption() : base() {}

        /// <summary>
        /// A null or blank string gives an empty list; 'a desc,,b' skips the empty middle piece and
        /// yields two clauses, and any malformed piece throws from OrderByClause.
        /// </summary>
        public OrderByOption(string orderByClause)
        {
            if (!string.IsNullOrWhiteSpace(orderByClause))
            {
                var components = orderByClause.Split(',');
                var split = (from x in components
                             where !string.IsNullOrWhiteSpace(x)
                             select x).ToArray();

                if (split.Count() > 0)
                {
                    foreach (string component in split)
                        this.Add(new OrderByClause(component));
                }
            }
        }

        #endregion

        /// <summary>
        /// An input of b comes back as 'b asc', since each clause always writes its direction.
        /// </summary>
        public override string ToString()
        {
            var stringBuilder = new StringBuilder();
            bool first = true;
            foreach (var clause in this)
            {
                if (!first)
                    stringBuilder.Append(", ");

                stringBuilder.Append(clause.ToString());
                first = false;
            }

            return stringBuilder.ToString();
        }
    }
}
