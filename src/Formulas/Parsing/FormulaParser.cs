/*
 * Turns formula text into a FormulaTree of FormulaNodes. Parse first normalizes the text, then
 * hands it to XLParser for an Irony parse tree, logs that tree, and walks it with CreateNode.
 * CreateNode switches on the term of each relevant node and recurses into arguments. Function
 * calls are sorted into engine or external functions and into aggregate or not, using the static
 * tables at the bottom and the external functions of the context set by SetContext. Each argument
 * is then told whether it is an aggregate argument and which type an empty value should take. The
 * context is instance state kept across Parse calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Renlerio.CalcEngine.Diagnostics;
using Renlerio.CalcEngine.Extensions;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Formulas.FunctionInfo;
using Irony.Parsing;
using Microsoft.Extensions.Logging;
using Renlerio.Core.Trees;
using XLParser;

namespace Renlerio.CalcEngine.Formulas.Parsing
{
    public class FormulaParser : IFormulaParser
    {
        #region Constructors

        public FormulaParser(ILogger<FormulaParser> logger)
        {
            _logger = logger;
        }

        #endregion


        #region Static Methods

        public static string Normalize(string formula)
        {
            // Null, empty and whitespace-only text all throw ArgumentNullException, before any
            // regex runs.
            if (string.IsNullOrWhiteSpace(formula))
            {
                throw new ArgumentNullException(nameof(formula));
            }

            // Runs innermost first: runs of two or more whitespace characters outside quoted text
            // become one space, space before "(" after a letter is dropped, space after "(" is
            // dropped, and a leading "." gets a zero, e.g. "SUM  (  .5)" becomes "SUM(0.5)".
            return FloatingNumberRegex.Replace(
                ParenthesisSpacingRegex.Replace(
                    FunctionSpacingRegex.Replace(
                        WhitespaceRegex.Replace(formula, m => m.Groups["Text"].Success ? m.Value : " "), "${Letter}("), "("), "${Preceding}0.${Decimal}");
        }

        #endregion

        #region Methods

        /// <summary>
        /// Replaces the context used by later Parse calls, so set it before calling Parse.
        /// </summary>
        public void SetContext(ConfigContext configContext)
        {
            _configContext = configContext;
        }

        /// <summary>
        /// Throws from Normalize on blank text. It logs the raw parse tree at Trace and the built
        /// tree at Debug, and writes both to Spew as well.
        /// </summary>
        public FormulaTree Parse(string formula)
        {
            var normalizedFormula = Normalize(formula);

            var parseTree = ExcelFormulaParser.ParseToTree(normalizedFormula);

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace("\n\n" + normalizedFormula + "\n\n" + parseTree.Root.Print(n => n.ChildNodes));
            }

            Spew.WriteLine(() => "\n\n" + normalizedFormula + "\n\n" + parseTree.Root.Print(n => n.ChildNodes));

            // Root is built by a single recursive CreateNode call, and it is null when the top
            // relevant term is ReferenceFunctionCall.
            var tree = new FormulaTree
            {
                Root = CreateNode(parseTree.Root)
            };

            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug($"\n\n{normalizedFormula}\n\n{tree}");
            }
            Spew.WriteLine(() => $"\n\n{normalizedFormula}\n\n{tree}");

            return tree;
        }

        #region private   M E T H O D S

        /// <summary>
        /// Entry point for nodes with no function context: the node is not an aggregate argument
        /// and has no expected type.
        /// </summary>
        private FormulaNode CreateNode(ParseTreeNode node)
        {
            return CreateNode(node, false);
        }

        /// <summary>
        /// isAggregateArgument reaches function calls and references, while argumentType reaches
        /// only empty arguments; constants ignore both. The switch looks at the node SkipToRelevant
        /// returns, not at node itself.
        /// </summary>
        private FormulaNode CreateNode(ParseTreeNode node, bool isAggregateArgument, Type argumentType = null)
        {
            FormulaNode retVal = null;
            var targetNode = ExcelFormulaParser.SkipToRelevant(node);

            switch (targetNode.Term.Name)
            {
                case "FunctionCall":
                    retVal = CreateFunctionCall(targetNode, isAggregateArgument);
                    break;
                case "Reference":
                    retVal = CreateReference(targetNode, isAggregateArgument);
                    break;
                case "Constant":
                    retVal = CreateConstant(targetNode);
                    break;
                case "EmptyArgument":
                    retVal = CreateEmptyArgument(targetNode, argumentType);
                    break;
                // Left null here; CreateReference handles this term when it is the child of a
                // Reference node.
                case "ReferenceFunctionCall":
                    break;
                default:
                    throw new NotSupportedException("Formula term " + targetNode.Term.Name + " not supported.");
            }

            return retVal;
        }

        private FormulaNode CreateReference(ParseTreeNode node, bool isAggregateArgument)
        {
            FormulaNode formulaNode;
            // XLParser splits a structured reference such as [Price] into several tokens, so its
            // whole text is printed from the node.
            var tokenText = node.ChildNodes[0].Term.Name == "StructuredReference" ? node.Print() : node.FindTokenAndGetText();

            // IF arrives inside a Reference node with its token text still ending in "(", as in
            // "IF(" or "if(". Its arguments go through the plain CreateNode overload, so nothing
            // inside IF is an aggregate argument or typed, even when the IF sits under SUM.
            if (string.Equals(tokenText, "IF(", StringComparison.OrdinalIgnoreCase))
            {
                var childNodes = node.ChildNodes[0]
                    .ChildNodes.First(c => c.Term.Name == "Arguments")
                    .ChildNodes.Select(a => CreateNode(a));

                formulaNode = new FormulaNode(FormulaNodeType.ExcelIF,
                    tokenText.ToUpperInvariant().TrimEnd('('),
                    node.Span.ToTuple(), childNodes.ToArray());
            }
            else if (node.ChildNodes[0].Term.Name == "UDFunctionCall" ||
                     node.ChildNodes[0].Term.Name == "ReferenceFunctionCall")
            {
                // E.g. the token "myFunc(" gives the name "MYFUNC".
                var functionName = tokenText.ToUpperInvariant().TrimEnd('(');

                var argumentNodes = node.ChildNodes[0]
                    .ChildNodes.First(c => c.Term.Name == "Arguments")
                    .ChildNodes;

                formulaNode = HandleFunctionCall(node, isAggregateArgument, functionName, argumentNodes);
            }
            else if (string.Equals(tokenText, "__X__", StringComparison.Ordinal))
            {
                formulaNode = new FormulaNode(FormulaNodeType.IntersectionOperator, tokenText,
                    node.Span.ToTuple());
            }
            else if (tokenText.StartsWith("[") && tokenText.EndsWith("]"))
            {
                // The prefix picks the kind: "[@Qty]" becomes Column, "[&Qty]" becomes Row, and
                // "[Price]" becomes a plain Reference.
                var nodeType = tokenText.StartsWith("[@") ? FormulaNodeType.Column :
                    tokenText.StartsWith("[&") ? FormulaNodeType.Row :
                    FormulaNodeType.Reference;

                formulaNode = new FormulaNode(nodeType, tokenText, false, isAggregateArgument,
                    node.Span.ToTuple());
            }
            else
            {
                throw new Exception($"Unhandled token: \"{tokenText}\"");
            }

            return formulaNode;
        }

        private FormulaNode CreateConstant(ParseTreeNode node)
        {
            // The type comes from the token's terminal name, falling back to the parsed value; the
            // node keeps the token text, not that value.
            var token = node.FindToken();
            var type = FormulaTypeManager.GetCPQType(token.Value, (token.Terminal as BnfTerm)?.Name);
            var text = token.Text;

            if (type == typeof(string))
            {
                // Drops the surrounding double quotes, e.g. "abc" written with its quotes becomes
                // abc.
                text = text.Trim('"');
            }

            return new FormulaNode(FormulaNodeType.Constant, text, type, node.Span.ToTuple());
        }

        private FormulaNode CreateEmptyArgument(ParseTreeNode node, Type argumentType = null)
        {
            // The text is empty, and the type is the one the enclosing function expects at that
            // position, e.g. double for a skipped PMT argument, or null when nothing is listed.
            return new FormulaNode(FormulaNodeType.EmptyArgument, string.Empty, argumentType, node.Span.ToTuple());
        }

        private FormulaNode CreateFunctionCall(ParseTreeNode node, bool isAggregateArgument)
        {
            FormulaNode returnNode;

            var functionName = ExcelFormulaParser.GetFunction(node);

            // Binary operators such as + or & become FunctionBinaryOperation nodes named by the
            // operator, with plain operands that are never aggregate arguments and carry no type.
            // Named functions share HandleFunctionCall with the Reference branch, and every other
            // shape throws.
            if (ExcelFormulaParser.IsBinaryOperation(node))
            {
                var argNodes = ExcelFormulaParser.GetFunctionArguments(node)
                    .Select(a => CreateNode(a))
                    .ToArray();

                returnNode = new FormulaNode(FormulaNodeType.FunctionBinaryOperation, functionName,
                    node.Span.ToTuple(), argNodes);
            }
            else if (ExcelFormulaParser.IsNamedFunction(node))
            {
                var arguments = ExcelFormulaParser.GetFunctionArguments(node);

                returnNode = HandleFunctionCall(node, isAggregateArgument, functionName, arguments);
            }
            else
            {
                throw new NotSupportedException("FunctionCall " + functionName + " not supported.");
            }

            return returnNode;
        }

        private FormulaNode HandleFunctionCall(ParseTreeNode node, bool isAggregateArgument, string functionName,
            IEnumerable<ParseTreeNode> arguments)
        {
            // Built-in aggregates are found by name first. An aggregate can also be external when
            // the context says so, and any name on either built-in list counts as built-in even if
            // the context also knows it. E.g. SUM is a built-in aggregate, AND is a built-in
            // non-aggregate, and an unknown name is an external non-aggregate.
            var isBuiltInAggregateFunction =
                BuiltInAggregateFunctions.Contains(functionName, StringComparer.OrdinalIgnoreCase);
            var isAggregateFunction = isBuiltInAggregateFunction ||
                                      _configContext?.ExternalFunctions?.IsAggregateFunction(functionName) == true;
            var isBuiltInFunction = isBuiltInAggregateFunction ||
                                    EngineFunctions.Contains(functionName, StringComparer.OrdinalIgnoreCase);

            _logger.LogDebug($"#- parsing function call:  {functionName}  ({(isBuiltInFunction ? "built-in" : "external")}{(isAggregateFunction ? ", aggregate" : string.Empty)})");

            var argNodes = arguments
                .Select((a, i) => HandleFunctionArgument(a, i, functionName, isBuiltInFunction, isAggregateFunction))
                .ToArray();

            return new FormulaNode(isBuiltInFunction ? FormulaNodeType.EngineFunction : FormulaNodeType.UDFunction,
                functionName,
                isAggregateFunction, isAggregateArgument, node.Span.ToTuple(), argNodes);
        }

        private FormulaNode HandleFunctionArgument(ParseTreeNode node, int argumentIndex, string functionName,
            bool isBuiltInFunction, bool isAggregateFunction)
        {
            // An argument is aggregate only when the function is aggregate and its index is
            // listed; e.g. in SUMIF(range, criteria) index 0 is aggregate and index 1 is not.
            return CreateNode(node,
                isAggregateFunction && IsAggregateArgument(functionName, isBuiltInFunction, argumentIndex),
                GetArgDataType(functionName, isBuiltInFunction, argumentIndex));
        }

        /// <summary>
        /// Built-in names index EngineFunctionAggregateArguments directly, so each aggregate
        /// built-in needs a key there. External names ask the context, and a missing context gives
        /// false.
        /// </summary>
        private bool IsAggregateArgument(string functionName, bool isBuiltInFunction, int argumentIndex)
        {
            return isBuiltInFunction
                ? EngineFunctionAggregateArguments[functionName].Contains(argumentIndex)
                : _configContext?.ExternalFunctions?.IsAggregateArgument(functionName, argumentIndex) == true;
        }

        /// <summary>
        /// Supplies the type used for empty arguments; among built-ins, only PMT lists argument
        /// types.
        /// </summary>
        private Type GetArgDataType(string functionName, bool isBuiltInFunction, int argumentIndex)
        {
            return isBuiltInFunction
                ? EngineFunctionArgumentTypes.GetOrDefault(functionName)?[argumentIndex]
                : _configContext?.ExternalFunctions?.GetArgumentType(functionName, argumentIndex);
        }

        /// <summary>
        /// Writes the result of each XLParser node predicate for one node to the debug log, one
        /// predicate per line.
        /// </summary>
        private void OutputFlags(ParseTreeNode node)
        {
            _logger.LogDebug($"NODE: {node.Term.Name}({node.Token?.Text})" +
                             $"\r\n   IsError:                         {node.IsError}" +
                             $"\r\n   IsNumberWithSign:                {node.IsNumberWithSign()}" +
                             $"\r\n   IsOperator:                      {node.IsOperator()}" +
                             $"\r\n   IsOperation:                     {node.IsOperation()}" +
                             $"\r\n   IsFunction:                      {node.IsFunction()}" +
                             $"\r\n   IsBuiltinFunction:               {node.IsBuiltinFunction()}" +
                             $"\r\n   IsExternalUDFunction:            {node.IsExternalUDFunction()}" +
                             $"\r\n   IsNamedFunction:                 {node.IsNamedFunction()}" +
                             $"\r\n   IsBinaryOperation:               {node.IsBinaryOperation()}" +
                             $"\r\n   IsBinaryReferenceOperation:      {node.IsBinaryReferenceOperation()}" +
                             $"\r\n   IsBinaryNonReferenceOperation:   {node.IsBinaryNonReferenceOperation()}" +
                             $"\r\n   IsUnaryOperation:                {node.IsUnaryOperation()}" +
                             $"\r\n   IsUnaryPostfixOperation:         {node.IsUnaryPostfixOperation()}" +
                             $"\r\n   IsUnaryPrefixOperation:          {node.IsUnaryPrefixOperation()}" +
                             $"\r\n   IsIntersection:                  {node.IsIntersection()}" +
                             $"\r\n   IsUnion:                         {node.IsUnion()}" +
                             $"\r\n   IsPunctuationOrEmptyTransient:   {node.IsPunctuationOrEmptyTransient()}");
        }

        #endregion // private methods

        #endregion // methods

        #region Fields

        #region private H E L P E R S

        /// <summary>
        /// Added to the enumerated function names so that AND, OR and CONCATENATE also count as
        /// engine functions.
        /// </summary>
        private static readonly string[] EngineFunctionsOldImplementations =
        {
            "AND",
            "OR",
            "CONCATENATE",
        };
        /// <summary>
        /// Static initializers run in text order, so the array above must stay declared before this
        /// one, or Concat would receive null.
        /// </summary>
        private static readonly string[] EngineFunctions = FunctionInfoHelper.EnumFunctions().Select(f => f.Name)
            .Concat(EngineFunctionsOldImplementations)
            .ToArray();

        /// <summary>
        /// Compared ignoring case. Each name here must also be a key of
        /// EngineFunctionAggregateArguments, which IsAggregateArgument indexes without a check.
        /// </summary>
        private static readonly string[] BuiltInAggregateFunctions =
        {
            "AVERAGE",
            "COUNT",
            "COUNTA",
            "COUNTDISTINCT",
            "COUNTIF",
            "INDEX",
            "MAX",
            "MIN",
            "MATCH",
            "PRODUCT",
            "STDEVP",
            "SUM",
            "SUMIF",
            "SUMSQ",
            "VAR",
            "VARP"
        };

        /// <summary>
        /// For every listed function, only the first argument, index 0, is an aggregate argument.
        /// </summary>
        private static readonly IDictionary<string, HashSet<int>> EngineFunctionAggregateArguments =
            new Dictionary<string, HashSet<int>>(StringComparer.InvariantCultureIgnoreCase)
            {
                {"AVERAGE", new HashSet<int>() {0}},
                {"COUNT", new HashSet<int>() {0}},
                {"COUNTA", new HashSet<int>() {0}},
                {"COUNTDISTINCT", new HashSet<int>() {0}},
                {"COUNTIF", new HashSet<int>() {0}},
                {"INDEX", new HashSet<int>() {0}},
                {"MAX", new HashSet<int>() {0}},
                {"MIN", new HashSet<int>() {0}},
                {"MATCH", new HashSet<int>() {0}},
                {"PRODUCT", new HashSet<int>() {0}},
                {"STDEVP", new HashSet<int>() {0}},
                {"SUM", new HashSet<int>() {0}},
                {"SUMIF", new HashSet<int>() {0}},
                {"SUMSQ", new HashSet<int>() {0}},
                {"VAR", new HashSet<int>() {0}},
                {"VARP", new HashSet<int>() {0}}
            };

        /// <summary>
        /// Per-position argument types, used to type empty arguments; PMT takes five doubles.
        /// </summary>
        private static readonly IDictionary<string, Type[]> EngineFunctionArgumentTypes =
            new Dictionary<string, Type[]>(StringComparer.InvariantCultureIgnoreCase)
            {
                {
                    "PMT",
                    new[] {typeof(double), typeof(double), typeof(double), typeof(double), typeof(double)}
                }
            };

        #endregion


        private readonly ILogger<FormulaParser> _logger;

        /// <summary>
        /// Null until SetContext is called. Every read goes through ?., so a missing context only
        /// turns off external aggregate and type information.
        /// </summary>
        private ConfigContext _configContext;

        #region private R e g e x   M E M B E R S

        /// <summary>
        /// The quoted-text alternative comes first, so whitespace inside quotes is matched as part
        /// of Text and written back unchanged. Single whitespace characters outside quotes are left
        /// as they are.
        /// </summary>
        private static readonly Regex WhitespaceRegex = new Regex(@"(?<Text>""[^""]*"")|\s{2,}",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Needs a letter right before the gap, so "SUM (" loses its space while "+ (" keeps it.
        /// </summary>
        private static readonly Regex FunctionSpacingRegex = new Regex(@"(?<Letter>[A-Z])\s+\(",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private static readonly Regex ParenthesisSpacingRegex = new Regex(@"\(\s+",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// \W|^ keeps digits and letters before the dot out, so "1.5" and "[Items.2nd]" are untouched
        /// while "(.5" and ".5" gain a zero.
        /// </summary>
        private static readonly Regex FloatingNumberRegex = new Regex(@"(?<Preceding>\W|^)\.(?<Decimal>\d)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        #endregion // private REGEX

        #endregion // fields
    }
}
