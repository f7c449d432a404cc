/*
 * Takes a query string from the first command-line argument, parses it, and prints the filter as
 * an indented tree, followed by the order, skip and top values. PrintingVisitor sends every node
 * kind through one print helper. That helper writes the node and then recurses through
 * VisitChildren, so the depth field is shared state across the whole walk. Main catches
 * FaultException from parsing, writes its message to standard error and returns 1; on success it
 * returns 0.
 */
using System;
using System.ServiceModel;

namespace Nordetra.ServiceModel.Query.Example
{
    /// <summary>
    /// Prints one line a node, indented by depth: operators by their type, literals and property
    /// names with their typed value.
    /// </summary>
    public class PrintingVisitor : FilterTreeVisitor
    {
        /// <summary>
        /// Current nesting level, two spaces of indent per level; print raises it before a node's
        /// children and lowers it after, so it is back at zero once a whole tree is printed.
        /// </summary>
        private int depth;

        /// <summary>
        /// Writes indent, node type and an optional value, then visits the children one level
        /// deeper; e.g. depth 1 with an IntLiteral holding 3 prints "  IntLiteral 3", while a null
        /// value adds no trailing space.
        /// </summary>
        private void print(FilterTree filterTree, object value)
        {
            Console.WriteLine("{0}{1}{2}", new string(' ', 2 * this.depth), filterTree.Type, value == null ? "" : " " + value);
            // Incrementing before VisitChildren indents the children; the decrement after restores
            // the level so the next sibling lines up with this node.
            this.depth++;
            this.VisitChildren(filterTree);
            this.depth--;
        }

        /// <summary>
        /// Root and operator nodes carry no value of their own, so they pass null and print only
        /// their type.
        /// </summary>
        protected override void VisitRoot(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitAndOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitOrOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitEqualsOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitNotequalsOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitGreaterThanOrEqualOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitGreaterThanOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitLessThanOrEqualOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitLessThanOperator(FilterTree filterTree) { this.print(filterTree, null); }
        protected override void VisitNotOperator(FilterTree filterTree) { this.print(filterTree, null); }
        /// <summary>
        /// Literals pass their typed getter's value, so the printed value matches the node's kind.
        /// </summary>
        protected override void VisitStringLiteral(FilterTree filterTree) { this.print(filterTree, filterTree.StringValue); }
        protected override void VisitBoolLiteral(FilterTree filterTree) { this.print(filterTree, filterTree.BoolValue); }
        protected override void VisitIntLiteral(FilterTree filterTree) { this.print(filterTree, filterTree.IntValue); }
        /// <summary>
        /// An entity prints its property name, which it holds as a string.
        /// </summary>
        protected override void VisitEntity(FilterTree filterTree) { this.print(filterTree, filterTree.StringValue); }
    }

    public static class Program
    {
        /// <summary>
        /// Parses the query string given as the first argument and prints what it holds.
        /// </summary>
        public static int Main(string[] args)
        {
            try
            {
                // With no argument, null is passed to the parser rather than an empty string.
                var parser = new QueryStringParser(args.Length > 0 ? args[0] : null);

                // A null Filter means the query had no filter; otherwise the walk starts at the
                // returned root node.
                if (parser.Filter == null)
                    Console.WriteLine("Filter: none");
                else
                    new PrintingVisitor().Visit(parser.Filter);

                Console.WriteLine("OrderBy: {0}", parser.OrderBy == null ? "none" : parser.OrderBy.ToString());
                // Skip and Top are nullable, so HasValue tells an absent option apart from an
                // explicit zero.
                Console.WriteLine("Skip: {0}", parser.Skip.HasValue ? parser.Skip.ToString() : "none");
                Console.WriteLine("Top: {0}", parser.Top.HasValue ? parser.Top.ToString() : "none");
                return 0;
            }
            catch (FaultException e)
            {
                // Only FaultException is caught here, and exit code 1 signals failure; any other
                // exception type propagates out of Main.
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
