/*
 * Turns the ANTLR CommonTree produced by the filter grammar into a FilterTree of typed nodes and
 * walks it with a visitor. GetTree starts at the root, and getTree builds each node through the
 * private constructor. The constructor maps the node's token type to a FilterNodeType and parses
 * literal text into Value. getTree then recurses into every non-nil child, passing the new node as
 * Parent. Typed accessors such as IntValue read Value back only when Type matches, and
 * FilterTreeVisitor.Visit sends one node by Type to an abstract hook without descending on its
 * own, so hooks call VisitChildren to reach operands.
 */
using System;
using System.Collections.Generic;
using Antlr.Runtime;
using Antlr.Runtime.Tree;

namespace Nordetra.ServiceModel.Query
{
    /// <summary>
    /// Node kinds assigned by the FilterTree constructor; Root marks a nil tree at the top, End the
    /// end-of-file token, and Error and Unknown nodes make FilterTreeVisitor.Visit throw.
    /// </summary>
    public enum FilterNodeType 
    {
        Error           = -2,
        Unknown         = -1,
        Root            =  0,
        End             =  1,
        Entity          =  2,
        BoolLiteral     =  3,
        IntLiteral      =  4,
        StringLiteral   =  5,
        AndOperator     =  6,
        OrOperator      =  7,
        NotOperator     =  8,
        EqualsOperator             = 9,
        NotEqualsOperator          = 10,
        GreaterThanOperator        = 11,
        LessThanOperator           = 12,
        GreaterThanOrEqualOperator = 13,
        LessThanOrEqualOperator    = 14
    }

    /// <summary>
    /// One node of a filter expression: its kind, its parsed literal or name in Value, a link to
    /// its Parent and its ordered Children; instances are only built through GetTree.
    /// </summary>
    public class FilterTree
    {
        #region Token Types

        /// <summary>
        /// Token type numbers compared against Token.Type in the constructor; they have to equal
        /// the numbers the lexer assigns to these tokens, or nodes fall through to Unknown.
        /// </summary>
        private const int andToken = 4;
        private const int orToken = 5;
        private const int equalsToken = 6;
        private const int notEqualsToken = 7;
        private const int lessThanToken = 8;
        private const int greaterThanToken = 9;
        private const int lessThanOrEqualToken = 10;
        private const int greaterThanOrEqualToken = 11;
        private const int notToken = 12;
        private const int stringToken = 13;
        private const int boolToken = 14;
        private const int integerToken = 15;
        private const int entityToken = 16;

        #endregion

        #region Constructors, Factories

        /// <summary>
        /// Classifies one ANTLR node, with the checks in order: a nil tree counts as Root only at
        /// the top, an error node keeps its text as Value, and any other nil or tokenless node
        /// becomes Unknown before the token switch. Children are not filled here; getTree adds them
        /// after construction.
        /// </summary>
        private FilterTree(CommonTree tree, bool isRoot, FilterTree parent)
        {
            this.Children = new List<FilterTree>();
            this.Parent = parent;

            if (tree.IsNil && isRoot)
            {
                this.Type = FilterNodeType.Root;
                return;
            }
            if (tree is CommonErrorNode)
            {
                this.Type = FilterNodeType.Error;
                this.Value = tree.ToString();
                return;
            }
            // A nil tree below the top, or a node with no token, stops here so the switch never
            // reads a null Token.
            if (tree.IsNil || tree.Token == null)
            {
                this.Type = FilterNodeType.Unknown;
                return;
            }

            switch (tree.Token.Type)
            {
                case andToken:
                    this.Type = FilterNodeType.AndOperator;
                    break;
                case orToken:
                    this.Type = FilterNodeType.OrOperator;
                    break;
                case notToken:
                    this.Type = FilterNodeType.NotOperator;
                    break;
                case equalsToken:
                    this.Type = FilterNodeType.EqualsOperator;
                    break;
                case notEqualsToken:
                    this.Type = FilterNodeType.NotEqualsOperator;
                    break;
                case greaterThanOrEqualToken:
                    this.Type = FilterNodeType.GreaterThanOrEqualOperator;
                    break;
                case greaterThanToken:
                    this.Type = FilterNodeType.GreaterThanOperator;
                    break;
                case lessThanToken:
                    this.Type = FilterNodeType.LessThanOperator;
                    break;
                case lessThanOrEqualToken:
                    this.Type = FilterNodeType.LessThanOrEqualOperator;
                    break;
                case boolToken:
                    this.Type = FilterNodeType.BoolLiteral;
                    // Boolean.Parse ignores case and surrounding white space, so TRUE gives true;
                    // any other text throws FormatException.
                    this.Value = Boolean.Parse(tree.Token.Text);
                    break;
                case integerToken:
                    this.Type = FilterNodeType.IntLiteral;
                    // Invariant culture keeps digit parsing independent of the server locale; text
                    // beyond the Int32 range throws OverflowException.
                    this.Value = Int32.Parse(tree.Token.Text, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case stringToken:
                    this.Type = FilterNodeType.StringLiteral;
                    // Quotes are stripped before unescaping, so the token text 'it\'s' becomes
                    // it\'s and then it's.
                    this.Value = unescapeStringLiteral(removeStartEndSingleQuotes(tree.Token.Text));
                    break;
                case entityToken:
                    this.Type = FilterNodeType.Entity;
                    this.Value = tree.Token.Text;
                    break;
                // End-of-file tokens become End nodes, which the visitor skips without calling a
                // hook.
                case CharStreamConstants.EndOfFile:
                    this.Type = FilterNodeType.End;
                    break;
                default:
                    this.Type = FilterNodeType.Unknown;
                    break;
            }
        }

        /// <summary>
        /// Only the backslash-quote pair is rewritten; other backslashes are kept as they are.
        /// </summary>
        private static string unescapeStringLiteral(string escaped)
        {
            return escaped.Replace("\\'", "'"); // change '\'' to '
        }

        /// <summary>
        /// Trims at most one quote from each end, the end first: 'abc' gives abc, abc' gives abc,
        /// and a lone ' gives an empty string.
        /// </summary>
        private static string removeStartEndSingleQuotes(string str)
        {
            if (str.EndsWith("'"))
                str = str.Substring(0, str.Length - 1);
            if (str.StartsWith("'"))
                str = str.Substring(1, str.Length - 1);
            return str;
        }

        #endregion

        #region Properties

        public FilterNodeType Type { get; set; }

        /// <summary>
        /// Builds, without throwing it, the exception the typed accessors throw when Value holds a
        /// different type than Type promises.
        /// </summary>
        private Exception expectedValueTypeMismatch(string expected)
        {
            return new Exception(string.Format(
                "Internal error:  Expected value of type '{0}' based on TreeNodeType of '{1}' but found value with type '{2}'.",
                expected, this.Type.ToString(), this.Value.GetType().Name));
        }

        /// <summary>
        /// Returns null instead of throwing for any node that is not an Error node, unlike the
        /// other accessors.
        /// </summary>
        public string ErrorValue
        {
            get
            {
                if (this.Type == FilterNodeType.Error && this.Value is string)
                    return (string)this.Value;
                return null;
            }
        }

        /// <summary>
        /// Shared by string literals and entities, since the constructor stores the text of both as
        /// a string in Value.
        /// </summary>
        public string StringValue
        {
            get
            {
                if (this.Type == FilterNodeType.StringLiteral || this.Type == FilterNodeType.Entity)
                {
                    if (this.Value is string)
                        return (string)this.Value;
                    throw this.expectedValueTypeMismatch("string");
                }
                throw new Exception(
                    "Cannot get 'StringValue' if TreeNodeType is not 'TreeNodeType.StringLiteral' or 'TreeNodeType.Entity'.");
            }
        }

        public bool BoolValue
        {
            get
            {
                if (this.Type == FilterNodeType.BoolLiteral)
                {
                    if (this.Value is bool)
                        return (bool)this.Value;
                    throw this.expectedValueTypeMismatch("bool");
                }
                throw new Exception("Cannot get 'BoolValue' if TreeNodeType is not 'TreeNodeType.BoolLiteral'.");
            }
        }

        /// <summary>
        /// Throws if Type is not IntLiteral, so check Type first when walking mixed nodes.
        /// </summary>
        public int IntValue
        {
            get
            {
                if (this.Type == FilterNodeType.IntLiteral)
                {
                    if (this.Value is int)
                        return (int)this.Value;
                    throw this.expectedValueTypeMismatch("int");
                }
                throw new Exception("Cannot get 'IntValue' if TreeNodeType is not 'TreeNodeType.IntLiteral'.");
            }
        }

        /// <summary>
        /// Holds a bool, int or string depending on Type, or the error text for Error nodes; null
        /// for operators, Root, End and Unknown.
        /// </summary>
        public object Value;

        /// <summary>
        /// Null on the root node; getTree sets it to the node whose Children list holds this one.
        /// </summary>
        public FilterTree Parent { get; set; }

        public List<FilterTree> Children { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Gives Type and Value joined by a colon, for example IntLiteral:42, or AndOperator: with
        /// nothing after the colon when Value is null.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0}:{1}", this.Type.ToString(), this.Value == null ? "" : this.Value.ToString());
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Entry point for a parsed expression's Tree; the argument is cast to CommonTree, so any
        /// other object throws InvalidCastException.
        /// </summary>
        public static FilterTree GetTree(object ast)
        {
            return getTree((CommonTree)ast, true, null);
        }

        /// <summary>
        /// Builds depth-first: the node is created first so it can be passed as Parent, then each
        /// child is converted in order. Nil children are skipped, so Children can be shorter than
        /// the ANTLR child list.
        /// </summary>
        private static FilterTree getTree(CommonTree ast, bool isRoot, FilterTree parent)
        {
            FilterTree result = new FilterTree(ast, isRoot, parent);
            if (ast.Children != null)
            {
                foreach (CommonTree child in ast.Children)
                {
                    if (!child.IsNil)
                        result.Children.Add(getTree(child, false, result));
                }
            }
            return result;
        }

        #endregion
    }

    /// <summary>
    /// Base for walks over a FilterTree; subclasses implement one hook per node kind and decide in
    /// each hook whether and when to visit operands.
    /// </summary>
    public abstract class FilterTreeVisitor
    {
        #region Visitor Methods

        protected abstract void VisitRoot(FilterTree filterTree);
        protected abstract void VisitAndOperator(FilterTree filterTree);
        protected abstract void VisitOrOperator(FilterTree filterTree);
        protected abstract void VisitEqualsOperator(FilterTree filterTree);
        protected abstract void VisitNotequalsOperator(FilterTree filterTree);
        protected abstract void VisitGreaterThanOrEqualOperator(FilterTree filterTree);
        protected abstract void VisitGreaterThanOperator(FilterTree filterTree);
        protected abstract void VisitLessThanOrEqualOperator(FilterTree filterTree);
        protected abstract void VisitLessThanOperator(FilterTree filterTree);
        protected abstract void VisitNotOperator(FilterTree filterTree);
        protected abstract void VisitStringLiteral(FilterTree filterTree);
        protected abstract void VisitBoolLiteral(FilterTree filterTree);
        protected abstract void VisitIntLiteral(FilterTree filterTree);
        protected abstract void VisitEntity(FilterTree filterTree);

        #region Template Methods

        /// <summary>
        /// Visits each child in order, skipping null entries; hooks call this to recurse, because
        /// Visit handles only the node it is given.
        /// </summary>
        protected void VisitChildren(FilterTree filterTree)
        {
            foreach (FilterTree child in filterTree.Children)
            {
                if (child != null)
                    this.Visit(child);
            }
        }
        #endregion

        /// <summary>
        /// Sends the node to exactly one hook by Type. A null node is ignored and End produces no
        /// call; Error, Unknown or any other value reaches the default branch and throws, so a tree
        /// containing parse errors cannot be walked.
        /// </summary>
        public void Visit(FilterTree filterTree)
        {
            if (filterTree == null)
                return;

            switch (filterTree.Type)
            {
                case FilterNodeType.Root:
                    this.VisitRoot(filterTree);
                    break;
                case FilterNodeType.AndOperator:
                    this.VisitAndOperator(filterTree);
                    break;
                case FilterNodeType.OrOperator:
                    this.VisitOrOperator(filterTree);
                    break;
                case FilterNodeType.NotOperator:
                    this.VisitNotOperator(filterTree);
                    break;
                case FilterNodeType.EqualsOperator:
                    this.VisitEqualsOperator(filterTree);
                    break;
                case FilterNodeType.NotEqualsOperator:
                    this.VisitNotequalsOperator(filterTree);
                    break;
                case FilterNodeType.GreaterThanOrEqualOperator:
                    this.VisitGreaterThanOrEqualOperator(filterTree);
                    break;
                case FilterNodeType.GreaterThanOperator:
                    this.VisitGreaterThanOperator(filterTree);
                    break;
                case FilterNodeType.LessThanOrEqualOperator:
                    this.VisitLessThanOrEqualOperator(filterTree);
                    break;
                case FilterNodeType.LessThanOperator:
                    this.VisitLessThanOperator(filterTree);
                    break;
                case FilterNodeType.IntLiteral:
                    this.VisitIntLiteral(filterTree);
                    break;
                case FilterNodeType.StringLiteral:
                    this.VisitStringLiteral(filterTree);
                    break;
                case FilterNodeType.BoolLiteral:
                    this.VisitBoolLiteral(filterTree);
                    break;
                case FilterNodeType.Entity:
                    this.VisitEntity(filterTree);
                    break;
                case FilterNodeType.End:
                    break;
                default:
                    throw new Exception(string.Format("FilterTreeVisitor encountered unexpected filter node type '{0}'.", filterTree.Type.ToString()));
            }
        }

        #endregion
    }
}
