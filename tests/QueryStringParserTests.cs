/*
 * Uses xUnit to check that QueryStringParser reads every query option, faults on bad input and
 * builds a typed filter tree that FilterTreeVisitor dispatches correctly. RecordingVisitor logs
 * each node type before visiting its children, giving a pre-order list. One list therefore pins
 * down both the tree's shape and which Visit method was chosen. The filter helper wraps and
 * URL-escapes a bare expression so each test can state the filter text as written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.ServiceModel;
using Xunit;

namespace Nordetra.ServiceModel.Query.Tests
{
    /// <summary>
    /// Records the type of each node it is dispatched to, in visiting order.
    /// </summary>
    public class RecordingVisitor : FilterTreeVisitor
    {
        /// <summary>
        /// Public so assertions can compare it directly with an expected sequence of node types.
        /// </summary>
        public readonly List<FilterNodeType> Visited = new List<FilterNodeType>();

        /// <summary>
        /// Adding the type before VisitChildren makes the list pre-order: a parent always appears
        /// ahead of its children.
        /// </summary>
        private void record(FilterTree filterTree)
        {
            this.Visited.Add(filterTree.Type);
            this.VisitChildren(filterTree);
        }

        protected override void VisitRoot(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitAndOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitOrOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitEqualsOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitNotequalsOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitGreaterThanOrEqualOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitGreaterThanOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitLessThanOrEqualOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitLessThanOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitNotOperator(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitStringLiteral(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitBoolLiteral(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitIntLiteral(FilterTree filterTree) { this.record(filterTree); }
        protected override void VisitEntity(FilterTree filterTree) { this.record(filterTree); }
    }

    public class QueryStringParserTests
    {
        /// <summary>
        /// Escaping keeps spaces, quotes, backslashes and parentheses intact as query data; e.g. "a
        /// eq 1" becomes "$filter=a%20eq%201". Only the resulting Filter is returned.
        /// </summary>
        private static FilterTree filter(string filterText)
        {
            return new QueryStringParser("$filter=" + Uri.EscapeDataString(filterText)).Filter;
        }

        [Fact]
        public void ParsesEveryOption()
        {
            var parser = new QueryStringParser("$filter=Age gt 5&$orderby=Name desc&$skip=10&$top=5");
            // The root wraps the expression, so the comparison sits at Children[0] rather than at
            // the root itself.
            Assert.Equal(FilterNodeType.GreaterThanOperator, parser.Filter.Children[0].Type);
            Assert.Equal("Name desc", parser.OrderBy.ToString());
            Assert.Equal(10, parser.Skip);
            Assert.Equal(5, parser.Top);

            // A whitespace-only query is expected to leave all four options null.
            var blank = new QueryStringParser(" ");
            Assert.Null(blank.Filter);
            Assert.Null(blank.OrderBy);
            Assert.Null(blank.Skip);
            Assert.Null(blank.Top);
        }

        [Fact]
        public void UnknownParametersFault()
        {
            // $filter is a known option; the message is expected to end with the unknown names in
            // the order given, joined by ", ".
            var fault = Assert.Throws<FaultException>(() => new QueryStringParser("$filter=a eq 1&abc=1&def=2"));
            Assert.EndsWith("abc, def", fault.Message);
        }

        [Theory]
        [InlineData("Name eq 3 #", "Lexer error(s): line 1:11 no viable alternative at character '#'")]
        [InlineData("Name eq", "Parser error(s): line 1:8 mismatched input '<EOF>' expecting set")]
        public void LexerOrParserErrorFaults(string filterText, string message)
        {
            var fault = Assert.Throws<FaultException>(() => filter(filterText));
            // Each fault message is expected to quote the filter text in single quotes and also to
            // carry the error detail.
            Assert.Contains("'" + filterText + "'", fault.Message);
            Assert.Contains(message, fault.Message);
        }

        [Fact]
        public void BuildsTypedTree()
        {
            // The verbatim string keeps the backslash, so the parser receives \' and is expected
            // to unescape it to it's. The two ands group to the left, so and.Children[0] is the
            // inner and, whose first child is the Name comparison. The root's second child is an
            // End node.
            var root = filter(@"Name eq 'it\'s' and Active ne true and Age lt -3");
            Assert.Equal(FilterNodeType.Root, root.Type);
            Assert.Equal(FilterNodeType.End, root.Children[1].Type);

            var and = root.Children[0];
            Assert.Same(root, and.Parent);
            var name = and.Children[0].Children[0].Children;
            Assert.Equal("Name", name[0].StringValue);
            Assert.Equal("it's", name[1].StringValue);
            // ToString renders "Type:value", so a node without a value, like the and checked
            // below, ends in a bare colon.
            Assert.Equal("StringLiteral:it's", name[1].ToString());
            Assert.True(and.Children[0].Children[1].Children[1].BoolValue);
            Assert.Equal(-3, and.Children[1].Children[1].IntValue);
            Assert.Equal("AndOperator:", and.ToString());
        }

        [Fact]
        public void NegativeIntegersParseWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // Switches to a different current culture to show that negative numbers in filter,
            // skip and top are parsed independently of it; the finally block restores the old
            // culture so other tests are unaffected.
            CultureInfo.CurrentCulture = new CultureInfo("ar-SA");
            try
            {
                var parser = new QueryStringParser("$filter=Age lt -3&$skip=-2&$top=-1");
                Assert.Equal(-3, parser.Filter.Children[0].Children[1].IntValue);
                Assert.Equal(-2, parser.Skip);
                Assert.Equal(-1, parser.Top);
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Theory]
        [InlineData("eq", FilterNodeType.EqualsOperator)]
        [InlineData("ne", FilterNodeType.NotEqualsOperator)]
        [InlineData("lt", FilterNodeType.LessThanOperator)]
        [InlineData("gt", FilterNodeType.GreaterThanOperator)]
        [InlineData("le", FilterNodeType.LessThanOrEqualOperator)]
        [InlineData("ge", FilterNodeType.GreaterThanOrEqualOperator)]
        public void VisitorDispatchesEachComparison(string keyword, FilterNodeType expected)
        {
            var visitor = new RecordingVisitor();
            // The expected order Root, comparison, Entity, literal shows the property operand
            // becomes the comparison's first child.
            visitor.Visit(filter("Age " + keyword + " 'x'"));
            Assert.Equal(new[] { FilterNodeType.Root, expected, FilterNodeType.Entity, FilterNodeType.StringLiteral },
                         visitor.Visited);
        }

        [Fact]
        public void AndBindsTighterThanOrAndParenthesesGroup()
        {
            var visitor = new RecordingVisitor();
            // Because and binds tighter, this reads as "a eq 1 or (b eq false and not (...))", so
            // or sits directly under the root. The parentheses place the second or under not.
            visitor.Visit(filter("a eq 1 or b eq false and not (c eq 3 or d eq 4)"));
            Assert.Equal(new[]
            {
                FilterNodeType.Root, FilterNodeType.OrOperator,
                FilterNodeType.EqualsOperator, FilterNodeType.Entity, FilterNodeType.IntLiteral,
                FilterNodeType.AndOperator,
                FilterNodeType.EqualsOperator, FilterNodeType.Entity, FilterNodeType.BoolLiteral,
                FilterNodeType.NotOperator, FilterNodeType.OrOperator,
                FilterNodeType.EqualsOperator, FilterNodeType.Entity, FilterNodeType.IntLiteral,
                FilterNodeType.EqualsOperator, FilterNodeType.Entity, FilterNodeType.IntLiteral,
            }, visitor.Visited);
        }

        [Theory]
        [InlineData(FilterNodeType.Error)]
        [InlineData(FilterNodeType.Unknown)]
        public void VisitorThrowsOnErrorOrUnknownNode(FilterNodeType type)
        {
            var root = filter("a eq 1");
            // The node type is overwritten after parsing, so only the visitor's dispatch is
            // exercised; Assert.Throws<Exception> passes only for exactly System.Exception, not a
            // subclass.
            root.Children[0].Type = type;
            Assert.Throws<Exception>(() => new RecordingVisitor().Visit(root));
        }

        [Fact]
        public void TypedGetterOnWrongNodeTypeThrows()
        {
            // Root, then the comparison, then its first child, which is the entity; the entity's
            // getters for int and bool are expected to throw.
            var entity = filter("a eq 1").Children[0].Children[0];
            Assert.Throws<Exception>(() => entity.IntValue);
            Assert.Throws<Exception>(() => entity.BoolValue);
        }

        [Fact]
        public void OrderByPrintsEachDirection()
        {
            // A clause without a direction prints as "asc", and clauses are joined by ", ".
            Assert.Equal("Name desc, Id asc", new QueryStringParser("$orderby=Name desc, Id").OrderBy.ToString());
            // An empty $orderby yields an empty, non-null collection, unlike an absent option,
            // which gives null.
            Assert.Empty(new QueryStringParser("$orderby=").OrderBy);
        }

        [Theory]
        [InlineData("Name up")]
        [InlineData("Name desc now")]
        public void BadOrderByClauseFaults(string clause)
        {
            // Both an unknown direction word and a trailing extra word are expected to fault.
            Assert.Throws<FaultException>(() => new QueryStringParser("$orderby=" + clause));
        }
    }
}
