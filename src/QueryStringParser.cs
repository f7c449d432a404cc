/*
 * Reads the $filter, $orderby, $skip and $top options from a URL query string into public fields.
 * The constructor decodes the string and rejects any other key first. It then parses the filter
 * text with the query lexer and parser into a FilterTree and converts the other options. An absent
 * option, or a blank query string, leaves its field null. Unknown keys and filter syntax errors
 * surface as FaultException, while malformed $skip or $top text throws from int.Parse.
 */
using System;
using Antlr.Runtime;
using System.ServiceModel;
using System.Text;
using System.Linq;

namespace Nordetra.ServiceModel.Query
{
    [CLSCompliant(true)]
    public class QueryStringParser
    {
        #region Fields

        private const string filterName = "$filter";
        private const string orderByName = "$orderby";
        private const string skipName = "$skip";
        private const string topName = "$top";

        #endregion

        #region Constructors,  factories

        /// <summary>
        /// checkParameters runs before any parsing, so an unknown key fails the whole call even
        /// when the known options are valid. If a key appears twice the collection joins its values
        /// with commas, so $orderby=a&amp;$orderby=b becomes 'a,b' and two clauses, while
        /// $skip=1&amp;$skip=2 gives '1,2' and int.Parse throws.
        /// </summary>
        public QueryStringParser(string queryString)
        {
            if (!string.IsNullOrWhiteSpace(queryString))
            {
                var parameters = System.Web.HttpUtility.ParseQueryString(queryString);
                this.checkParameters(parameters);

                // A missing $filter key yields null here, which getFilterTree turns into a null
                // Filter.
                this.Filter = this.getFilterTree(parameters[filterName]);

                if (parameters.AllKeys.Contains(orderByName, StringComparer.InvariantCultureIgnoreCase))
                    this.OrderBy = new OrderByOption(parameters[orderByName]);

                if (parameters.AllKeys.Contains(skipName, StringComparer.InvariantCultureIgnoreCase))
                    this.Skip = int.Parse(parameters[skipName], System.Globalization.CultureInfo.InvariantCulture);

                if (parameters.AllKeys.Contains(topName, StringComparer.InvariantCultureIgnoreCase))
                    this.Top = int.Parse(parameters[topName], System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        #endregion

        /// <summary>
        /// Parses from the boolCommonExpression rule and checks the syntax error counts of both
        /// lexer and parser; if either is nonzero, a FaultException is thrown with the filter text
        /// and the error list of each stage that failed, instead of building a tree.
        /// </summary>
        private FilterTree getFilterTree(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter))
                return null;

            var queryLexer = new SimpleQueryLexer(new ANTLRStringStream(filter));
            var tokenStream = new CommonTokenStream(queryLexer);
            var queryParser = new SimpleQueryParser(tokenStream);
            var expression = queryParser.boolCommonExpression();

            if (queryLexer.NumberOfSyntaxErrors > 0 || queryParser.NumberOfSyntaxErrors > 0)
            {
                var stringBuilder = new StringBuilder();
                stringBuilder.AppendFormat("Lexer/Parser errors for filter string '{0}'.", filter);
                stringBuilder.AppendLine();

                if (queryLexer.NumberOfSyntaxErrors > 0)
                {
                    stringBuilder.AppendFormat("Lexer error(s): {0}", queryLexer.Errors.ToString());
                    stringBuilder.AppendLine();
                }
                if (queryParser.NumberOfSyntaxErrors > 0)
                {
                    stringBuilder.AppendFormat("Parser error(s): {0}", queryParser.Errors.ToString());
                    stringBuilder.AppendLine();
                }

                throw new FaultException(stringBuilder.ToString());
            }

            return FilterTree.GetTree(expression.Tree);
        }

        /// <summary>
        /// Collects every key that differs, ignoring case, from the four option names and throws
        /// one FaultException listing them separated by commas; a key such as $FILTER passes.
        /// </summary>
        private void checkParameters(System.Collections.Specialized.NameValueCollection parameters)
        {
            var unknownParameters = from key in parameters.AllKeys
                                    where
                                    (string.Compare(key, filterName, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    && (string.Compare(key, orderByName, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    && (string.Compare(key, skipName, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    && (string.Compare(key, topName, StringComparison.InvariantCultureIgnoreCase) != 0)
                                    select key;

            if (unknownParameters.Count() > 0)
            {
                var builder = new StringBuilder();
                builder.Append("Found the following illegal parameters in filter expression: ");

                bool first = true;
                foreach (var item in unknownParameters)
                {
                    if (!first)
                        builder.Append(", ");
                    builder.Append(item);
                    first = false;
                }

                throw new FaultException(builder.ToString());
            }
        }

        #region Properties

        /// <summary>
        /// Filter is null when $filter is absent or blank; Skip and Top stay null when their keys
        /// are absent, so zero and missing stay distinct.
        /// </summary>
        public FilterTree Filter;
        public OrderByOption OrderBy;
        public int? Skip;
        public int? Top;

        #endregion
    }
}
