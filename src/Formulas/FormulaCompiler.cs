/*
 * Turns formula text into a compiled delegate that takes ConfigData, a SelectionPath and an
 * IFormulaInstrumenter and returns an object. The public Compile sets the parser's context, parses
 * the text and lets an optional modifier rewrite the tree in place. The private Compile then
 * creates the three lambda parameters and one FormulaInputs bag that every builder shares. Compose
 * walks the tree recursively, sending each node to a Build method by node type, and those builders
 * append each property read to the shared dependency list. Aggregate criteria are turned back into
 * text, parsed again into a lambda and composed again, and in debug mode most builders route their
 * result through Instrument.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using AgileObjects.ReadableExpressions;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Diagnostics;
using Renlerio.CalcEngine.Formulas.FunctionInfo;
using Renlerio.CalcEngine.Formulas.Helpers;
using Renlerio.CalcEngine.Formulas.Parsing;
using Renlerio.CalcEngine.Formulas.Parsing.Indexes;
using Microsoft.Extensions.Logging;
using static Renlerio.CalcEngine.Formulas.FormulaTypeManager;
// ReSharper disable PossibleMultipleEnumeration

namespace Renlerio.CalcEngine.Formulas
{
    public class FormulaCompiler : IFormulaCompiler
    {
        /// <summary>
        /// Placeholder name that GetConditionalExpression puts in front of a criterion's text, so
        /// the reparsed criterion is a comparison with this name as its left operand.
        /// </summary>
        internal const string LambdaParamStr = "__X__";

        /// <summary>
        /// Level passed for the root node; each nested Compose call adds one, and the level reaches
        /// Instrument as the trace depth.
        /// </summary>
        private const int RootTreeLevel = 0;

        private readonly IFormulaParser _formulaParser;
        private readonly FunctionLookup _functionLookup;
        private readonly ILogger<FormulaCompiler> _logger;
        /// <summary>
        /// Captured once, from the constructing thread's culture; GetConditionalExpression uses it
        /// to decide whether a criterion is numeric, so later culture changes do not affect this
        /// instance.
        /// </summary>
        private readonly CultureInfo _numberCulture = CultureInfo.CurrentCulture;

        public FormulaCompiler(IFormulaParser formulaParser, ILogger<FormulaCompiler> logger)
        {
            _formulaParser = formulaParser;
            // Built per instance from every function EnumFunctions reports, keyed by Name;
            // ToDictionary throws ArgumentException if two share a name, so a duplicate makes
            // construction fail.
            _functionLookup = CreateFunctionLookup();
            _logger = logger;
        }

        public FormulaInfo Compile(string formula, ConfigContext context, string formulaKey = null,
                       (string categoryKey, string ruleFlagId)? ruleFlagIds = null,
                       IFormulaParseModifier formulaParseModifier = null, bool isDebug = false)
        {
            // The IsEnabled check avoids building the concatenated string when debug logging is
            // off; Spew is given a lambda, so its text is built only if Spew calls it.
            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug("Formula " + formulaKey + ":  " + formula);

            Spew.WriteLine(() => "Formula " + formulaKey + ":  " + formula);

            // The context must be set before Parse, and BuildAggregateConditional later parses
            // criteria with this same parser, relying on this context still being set.
            _formulaParser.SetContext(context);
            var parsedTree = _formulaParser.Parse(formula);

            if (formulaParseModifier != null)
            {
                // The modifier edits parsedTree in place; its return value only decides whether
                // the changed tree is logged, and the root is read afterwards either way.
                var wasModified = formulaParseModifier.ModifyFormulaTree(formulaKey, parsedTree);
                if (wasModified && _logger.IsEnabled(LogLevel.Debug))
                    _logger.LogDebug($"\n\n-- MODIFIED --\n\n{parsedTree}");
            }

            var compiledFormula = Compile(parsedTree.Root, context, formulaKey, ruleFlagIds, isDebug);

            // Without a key, the formula text itself serves as the key.
            compiledFormula.Key = formulaKey ?? formula;
            compiledFormula.IsCompiled = true;

            return compiledFormula;
        }

        private static FunctionLookup CreateFunctionLookup()
        {
            return new FunctionLookup(FunctionInfoHelper.EnumFunctions()
                .ToDictionary(f => f.Name, f => f)
            );
        }

        /// <summary>
        /// Runs the shared cast helpers over a two-element array so they can replace either
        /// operand, then writes the possibly replaced expressions back through the ref parameters.
        /// With no target type the two are cast to match each other; with one, both are cast to
        /// that type.
        /// </summary>
        private static void CoerceTypes(ref Expression leftHandSide, ref Expression rightHandSide, Type type = null)
        {
            var expressions = new[] { leftHandSide, rightHandSide };
            var expressionIndices = new[] { 0, 1 };

            if (type == null)
                CastTypesToMatch(expressions, expressionIndices);
            else
                CastTypesTo(type, expressions, expressionIndices);

            leftHandSide = expressions[0];
            rightHandSide = expressions[1];
        }

        /// <summary>
        /// Wraps a non-Optional argument in a call to the ToOptional method for its type; an
        /// argument already of an Optional&lt;&gt; type, such as an empty-argument constant, passes
        /// through unchanged.
        /// </summary>
        private static Expression AsOptional(Expression argExpression)
        {
            return !IsOptional(argExpression)
                ? Expression.Call(
                    FormulaMethods.ToOptional(argExpression.Type),
                    argExpression
                )
                : argExpression;
        }

        /// <summary>
        /// True only for a closed Optional&lt;T&gt;; the IsGenericType check comes first because
        /// GetGenericTypeDefinition throws on a non-generic type.
        /// </summary>
        private static bool IsOptional(Expression expression)
        {
            return expression.Type.IsGenericType
                && expression.Type.GetGenericTypeDefinition() == typeof(Optional<>);
        }

        /// <summary>
        /// Creates the data, path and instrumenter parameters once, so every node built from this
        /// inputs bag refers to the same ParameterExpression instances that the final lambda
        /// declares; a separately created parameter with the same name would not bind.
        /// </summary>
        private FormulaInfo Compile(FormulaNode node, ConfigContext context, string formulaKey, (string categoryKey, string ruleFlagId)? ruleFlagIds, bool isDebug)
        {
            var inputs = new FormulaInputs
            {
                FormulaKey = formulaKey,
                RuleFlagIds = ruleFlagIds,
                Data = Expression.Parameter(typeof(ConfigData), "data"),
                SelectionPath = Expression.Parameter(typeof(SelectionPath), "path"),
                Instrumenter = Expression.Parameter(typeof(IFormulaInstrumenter), "i"),
                Context = context,
                Dependencies = new List<PropertyReference>(),
                IsDebug = isDebug             
            };

            // Compose fills inputs.Dependencies as a side effect, so the list is complete only
            // after this call returns.
            var linqExpression = Compose(node, inputs, RootTreeLevel, null);

            // The body is converted to object, boxing value-type results, so formulas of any
            // result type share one delegate signature.
            var lambda = Expression.Lambda<Func<ConfigData, SelectionPath, IFormulaInstrumenter, object>>(
                Expression.Convert(linqExpression, typeof(object)),
                inputs.Data,
                inputs.SelectionPath,
                inputs.Instrumenter
            );

            if (_logger.IsEnabled(LogLevel.Debug))
                _logger.LogDebug(lambda.ToReadableString());

            Spew.WriteLine(() => lambda.ToReadableString());

            return new FormulaInfo
            {
                Method = lambda.Compile(),
                PropertyReferences = inputs.Dependencies,
                IsForRuleFlag = ruleFlagIds.HasValue,
                IsDebug = isDebug
            };
        }

        /// <summary>
        /// Dispatches one node to its builder. lambdaParameterAction receives each lambda parameter
        /// created below this node. The two flags only matter when the node is a property:
        /// useSelectionless selects a whole-set read and useDefaultIfMissing is passed to the data
        /// read. Builders set the flags only on the Compose call for the child they mean, so
        /// neither flag carries further down the tree.
        /// </summary>
        private Expression Compose(FormulaNode node, FormulaInputs inputs, int treeLevel,
                                   Action<ParameterExpression> lambdaParameterAction, 
                                   bool useSelectionless = false, bool useDefaultIfMissing = false)
        {
            Expression linqExpression;
            switch (node.NodeType)
            {
                case FormulaNodeType.Constant:
                    linqExpression = BuildConstant(node, inputs, treeLevel);
                    break;
                case FormulaNodeType.Property:
                    linqExpression = BuildProperty(node, inputs, treeLevel, useSelectionless, useDefaultIfMissing);
                    break;
                case FormulaNodeType.Function:
                    linqExpression = BuildFunction(node, inputs, treeLevel, lambdaParameterAction);
                    break;
                case FormulaNodeType.Operation:
                    linqExpression = BuildOperation(node, inputs, treeLevel, lambdaParameterAction);
                    break;
                case FormulaNodeType.Logic:
                    linqExpression = BuildLogic(node, inputs, treeLevel, lambdaParameterAction);
                    break;
                case FormulaNodeType.ExternalFunction:
                    linqExpression = BuildExternalFunction(node, inputs, treeLevel, lambdaParameterAction);
                    break;
                case FormulaNodeType.ExternalExpression:
                case FormulaNodeType.ExternalIdentifier:
                    linqExpression = BuildExternalToken(node, inputs, treeLevel);
                    break;
                case FormulaNodeType.LambdaParameter:
                    linqExpression = BuildLambdaParameter<object>(node, inputs, treeLevel, lambdaParameterAction);
                    break;
                case FormulaNodeType.EmptyArgument:
                    linqExpression = BuildEmptyArgument(node, inputs, treeLevel);
                    break;
                default:
                    throw new NotSupportedException($"The formula node type {node.NodeType} is not supported, in formula \"{inputs.FormulaKey}\".");
            }

            return linqExpression;
        }

        private Expression BuildLogic(FormulaNode node, FormulaInputs inputs, int treeLevel, Action<ParameterExpression> lambdaParameterAction)
        {
            Expression expression = null;

            // Only IF is supported; every child, including the condition, is composed first, in
            // child order.
            if (node.Token == "IF")
            {
                var p = node.Children
                    .Select(c => Compose(c, inputs, treeLevel + 1, lambdaParameterAction))
                    .ToArray();

                // Expression.Condition requires both branches to have the same type, so the true
                // and false values are cast to match; the condition is not cast here.
                CastTypesToMatch(p, TreeIndexes.IfStatement.TrueValue, TreeIndexes.IfStatement.FalseValue);

                expression = Expression.Condition(
                    EvaluateCondition(p[TreeIndexes.IfStatement.Condition]), 
                    p[TreeIndexes.IfStatement.TrueValue], 
                    p[TreeIndexes.IfStatement.FalseValue]
                );
            }
            else
            {
                throw new NotSupportedException($"The logic function {node.Token} is not supported, in formula \"{inputs.FormulaKey}\".");
            }

            return Instrument(node, expression, inputs, treeLevel);
        }

        /// <summary>
        /// Expression.Condition needs a bool test, so the condition is passed to the helper that
        /// FormulaHelperMethods picks for the condition's own type.
        /// </summary>
        private Expression EvaluateCondition(Expression condition)
        {
            return Expression.Call(FormulaHelperMethods.EvaluateCondition(condition.Type), condition);                
        }

        private Expression BuildExternalFunction(FormulaNode node, FormulaInputs inputs, int treeLevel, Action<ParameterExpression> lambdaParameterAction)
        {
            var functionSpec = node.Token;

            // Checked while compiling, so a formula that needs external functions fails here with
            // the function name instead of when it runs.
            if (inputs.Context.ExternalFunctions == null)
            {
                throw new NullReferenceException("Context ExternalFunctions is null; it must be specified to compile function " + functionSpec);
            }
            
            // Arguments of an aggregate external function that are marked as aggregate arguments
            // are composed as property sets. The Select is lazy: Compose runs, and records
            // dependencies, only when NewArrayInit enumerates it below.
            var childExpressions = node.Children != null 
                ? node.Children.Select(c => Compose(c, inputs, treeLevel + 1, lambdaParameterAction, node.IsAggregateFunction && c.IsAggregateArgument)) 
                : Enumerable.Empty<Expression>();

            // The executor is embedded as a constant, so the delegate keeps using the executor
            // present at compile time; every argument is boxed into one object array.
            var expression = Expression.Call(
                typeof(ExternalFunctionHelper).GetMethod("ExecuteExternalFunction"),
                inputs.SelectionPath,
                Expression.Constant(inputs.Context.ExternalFunctions, typeof(IExternalFunctionExecutor)),
                Expression.Constant(functionSpec),
                Expression.NewArrayInit(typeof(object), childExpressions.Select(a => Expression.Convert(a, typeof(object))))
            );

            return Instrument(node, expression, inputs, treeLevel);
        }

        private Expression BuildExternalToken(FormulaNode node, FormulaInputs inputs, int treeLevel)
        {
            var nodeType = node.NodeType;
            var tokenSpec = node.Token;

            if (inputs.Context.ExternalFunctions == null)
            {
                throw new NullReferenceException("Context ExternalFunctions is null; it must be specified to compile expression " + tokenSpec);
            }
            
            // The node type is passed along so the helper can tell an external expression from an
            // external identifier, which share this builder.
            var expression = Expression.Call(
                typeof(ExternalFunctionHelper).GetMethod("EvaluateExternalToken"),
                inputs.SelectionPath,
                Expression.Constant(inputs.Context.ExternalFunctions, typeof(IExternalFunctionExecutor)),
                Expression.Constant(tokenSpec),
                Expression.Constant(nodeType)
            );

            return Instrument(node, expression, inputs, treeLevel);
        }

        private Expression BuildLambdaParameter<T>(FormulaNode node, FormulaInputs inputs, int treeLevel,
                                                   Action<ParameterExpression> lambdaParameterAction)
        {
            var name = node.Token;
            // Each call makes a new parameter named by the token and reports it through the
            // callback; BuildAggregateConditional collects these to declare the criterion lambda's
            // parameters. Compose always uses object here, which matches the object value a SUMIF
            // criterion is invoked with.
            var parameterExpression = Expression.Parameter(typeof(T), name);
            lambdaParameterAction?.Invoke(parameterExpression);
            return Instrument(node, parameterExpression, inputs, treeLevel);
        }

        private Expression BuildConstant(FormulaNode node, FormulaInputs inputs, int treeLevel)
        {
            ConstantExpression expression = null;

            if (node.ValueType == typeof(int))
            {
                // Integer, long and bool constants use the current-culture Parse overloads; a
                // double constant is read as the formula writes it, with a decimal dot, in any
                // culture.
                expression = Expression.Constant(int.Parse(node.Token));
            }
            else if (node.ValueType == typeof(long))
            {
                expression = Expression.Constant(long.Parse(node.Token));
            }
            else if (node.ValueType == typeof(double))
            {
                expression = Expression.Constant(double.Parse(node.Token, CultureInfo.InvariantCulture));
            }
            else if (node.ValueType == typeof(bool))
            {
                expression = Expression.Constant(bool.Parse(node.Token));
            }
            else if (node.ValueType == typeof(string))
            {
                expression = Expression.Constant(node.Token);
            }
            else
            {
                throw new NotSupportedException($"The constant type {node.ValueType} is not supported, in formula \"{inputs.FormulaKey}\", node \"{node.Token}\".");
            }

            return Instrument(node, expression, inputs, treeLevel);
        }

        private Expression BuildProperty(FormulaNode node, FormulaInputs inputs, int treeLevel, bool yieldPropertySet, bool useDefaultIfMissing)
        {
            // The second argument marks the reference as reading a whole set; it is the flag that
            // Compose receives as useSelectionless.
            var propertyReference = new PropertyReference(node.Token, yieldPropertySet);

            // Keeps the reference when no rule flag is being compiled, or when it names a
            // different category. A reference with no category, or with the rule flag's category
            // compared case-insensitively, is remapped through ForRuleFlag. Example: with
            // ruleFlagIds ("Pricing", "F1"), a category of "pricing" or an empty category is
            // remapped to F1, and "Tax" is left as is.
            var propertyReferenceMappedForRuleFlag = !inputs.RuleFlagIds.HasValue ||
                (!string.IsNullOrEmpty(propertyReference.CategoryKey) &&
                    !string.Equals(propertyReference.CategoryKey, inputs.RuleFlagIds.Value.categoryKey, StringComparison.InvariantCultureIgnoreCase)
                )
                    ? propertyReference
                    : propertyReference.ForRuleFlag(inputs.RuleFlagIds.Value.ruleFlagId);

            // Builds a run-time call on the path parameter for the mapped category and property
            // key, passing whether the reference is in aggregate context.
            var selectionless = Expression.Call(inputs.SelectionPath, FormulaMethods.SelectionPathFor,
                Expression.Constant(propertyReferenceMappedForRuleFlag.CategoryKey, typeof(string)),
                Expression.Constant(propertyReferenceMappedForRuleFlag.PropertyKey, typeof(string)),
                Expression.Constant(propertyReferenceMappedForRuleFlag.IsInAggregateContext, typeof(bool)));
            
            // An undefined property only logs a warning and compilation goes on with an
            // object-typed read. The context lookup uses the unmapped reference, while the
            // selection path call and the dependency list use the mapped one.
            if (!inputs.Context.TryGetProperty(propertyReference, out var propertyContext))
            {
                if (_logger.IsEnabled(LogLevel.Warning))
                    _logger.LogWarning($"Property \"{propertyReference.PropertyKey}\" was not defined in context, in formula \"{inputs.FormulaKey}\".");
            }

            Expression methodCall;

            // A node typed as IPropertyReference yields the reference itself rather than its
            // value, so useDefaultIfMissing is not used on this branch.
            if (node.ValueType == typeof(IPropertyReference))
            {
                methodCall = Expression.Call(inputs.Data, nameof(ConfigData.GetPropertyReference), new Type[0],
                    selectionless);
            }
            else
            {
                // The generic type argument is the property's type from the context, or object
                // when the lookup failed; useDefaultIfMissing is embedded as a constant argument.
                methodCall = Expression.Call(inputs.Data, yieldPropertySet ? nameof(ConfigData.GetPropertySet) : nameof(ConfigData.GetProperty),
                    new[] {propertyContext?.Type ?? typeof(object)},
                    selectionless,
                    Expression.Constant(useDefaultIfMissing));
            }

            // A linear scan with Equals keeps the dependency list free of duplicates; a property
            // read twice in one formula is listed once, at its first position.
            if (inputs.Dependencies.All(d => !d.Equals(propertyReferenceMappedForRuleFlag)))
            {
                inputs.Dependencies.Add(propertyReferenceMappedForRuleFlag);
            }

            return Instrument(node, methodCall, inputs, treeLevel);
        }

        private Expression BuildFunction(FormulaNode node, FormulaInputs inputs, int treeLevel,
                                         Action<ParameterExpression> lambdaParameterAction)
        {
            Expression expression = null;

            // Aggregate functions go to their own builder, which composes their source as a set.
            if (node.IsAggregateFunction)
            {
                expression = BuildAggregateFunction(node, inputs, treeLevel, lambdaParameterAction);
            }
            else
            {
                var children = (node.Children ?? Enumerable.Empty<FormulaNode>());
                // If any argument is empty, every argument is wrapped as Optional so the function
                // sees one consistent form. For f(1, , 3), all three become Optional, and the
                // empty one is already an Optional constant. Without empty arguments the plain
                // expressions are used.
                var p = children.Any(c => c.NodeType == FormulaNodeType.EmptyArgument)
                              ? children
                                  .Select(c => Compose(c, inputs, treeLevel + 1, lambdaParameterAction))
                                  .Select(AsOptional)
                                  .ToArray()
                              : children
                                  .Select(c => Compose(c, inputs, treeLevel + 1, lambdaParameterAction))
                                  .ToArray();

                // Functions from the lookup take precedence over the built-in cases below and
                // build their own expression from the inputs and arguments; neither this result
                // nor the switch result goes through Instrument in this method.
                if (_functionLookup.TryGetValue(node.Token, out var functionInfo))
                    return functionInfo.ToLinqExpression(inputs, p);

                switch (node.Token)
                {
                    // AND and OR use only the first two arguments and short-circuit through
                    // AndAlso and OrElse.
                    case "AND":
                        expression = Expression.AndAlso(p[0], p[1]);
                        break;
                    case "CONCATENATE":
                        // Every argument is boxed into an object array for the concatenation
                        // helper, so arguments of mixed types are accepted.
                        expression = Expression.Call(FormulaMethods.Concatenate,
                            Expression.NewArrayInit(typeof(object), p.Select(e => Expression.Convert(e, typeof(object)))));
                        break;
                    case "OR":
                        expression = Expression.OrElse(p[0], p[1]);
                        break;
                    default:
                        throw new NotSupportedException($"Function {node.Token} not supported, in formula \"{inputs.FormulaKey}\".");
                }
            }

            return expression;
        }

        private Expression BuildAggregateFunction(FormulaNode node, FormulaInputs inputs, int treeLevel,
                                                  Action<ParameterExpression> lambdaParameterAction)
        {
            Expression expression;

            switch (node.Token)
            {
                case "COUNTIF":
                {
                    // The range is composed as a set and converted to an object array; child 1 is
                    // the criterion, compiled into a lambda.
                    var countifRange = EnumerableToObjectArray(Compose(node.Children[TreeIndexes.AggregateFunction.Source], inputs, treeLevel + 1,
                        lambdaParameterAction, true));

                    var lambda = BuildAggregateConditional(node.Children[1], inputs, treeLevel + 1);

                    expression = Expression.Call(FormulaMethods.CountIf, countifRange, lambda);
                    break;
                }
                case "AVERAGE":
                case "COUNT":
                case "MAX":
                case "MIN":
                case "SUM":
                {
                    // The source is composed as a set, and only SUM passes useDefaultIfMissing as
                    // true.
                    var aggregatedExpression = Compose(node.Children[TreeIndexes.AggregateFunction.Source], inputs, treeLevel + 1, lambdaParameterAction, true,
                        string.Equals(node.Token, "SUM", StringComparison.InvariantCultureIgnoreCase));

                    // Sum, Average, Max and Min bind to their non-generic numeric overloads; Count
                    // is only generic, so it takes the element type of the composed set.
                    var elementType = node.Token == "COUNT"
                        ? new[] { aggregatedExpression.Type.GetElementType() }
                        : aggregatedExpression.Type.GenericTypeArguments;
                    // The token itself is used as the Enumerable method name, and Expression.Call
                    // matches names case-insensitively, so SUM binds to Sum. Example: for a
                    // double[] source GenericTypeArguments is empty, so Sum binds without type
                    // arguments, while COUNT passes double as the type argument of Count.
                    expression = Expression.Call(typeof(Enumerable), node.Token, elementType, aggregatedExpression);
                    break;
                }
                case "SUMIF":
                {
                    // The range is read as a set; with a third child it is boxed to an object
                    // array and passed with the criterion and the separately composed sum range.
                    var sumifRange = Compose(node.Children[TreeIndexes.AggregateFunction.Source], inputs, treeLevel + 1, lambdaParameterAction, true);
                    var lambda = BuildAggregateConditional(node.Children[1], inputs, treeLevel + 1);

                    if (node.Children.Count >= 3) // sum_range present
                    {
                        var sumifRangeObjectArray = EnumerableToObjectArray(sumifRange);
                        var sumifSum = Compose(node.Children[2], inputs, treeLevel + 1, lambdaParameterAction, true);
                        expression = Expression.Call(FormulaMethods.SumIfWithSumRange, sumifRangeObjectArray, lambda, sumifSum);
                    }
                    else
                    {
                        // The criteria lambda takes object, so one that takes the summed doubles
                        // calls it.
                        var value = Expression.Parameter(typeof(double));
                        var doubleLambda = Expression.Lambda<Func<double, bool>>(
                            Expression.Invoke(lambda, Expression.Convert(value, typeof(object))), value);
                        // Without a sum range, the range is passed as read, with no conversion to
                        // object.
                        expression = Expression.Call(FormulaMethods.SumIfWithoutSumRange, sumifRange, doubleLambda);
                    }

                    break;
                }
                case "INDEX":
                {
                    // The source is read as a set, while the row and column numbers are composed
                    // as ordinary values.
                    var indexedExpression = Compose(node.Children[TreeIndexes.AggregateFunction.Source], inputs, treeLevel + 1, lambdaParameterAction, true);
                    var indexRowNum = Compose(node.Children[1], inputs, treeLevel + 1, lambdaParameterAction);
                    var indexColumnNum = Compose(node.Children[2], inputs, treeLevel + 1, lambdaParameterAction);

                    // The helper is chosen by the composed type's name: a string[] source uses
                    // IndexStr, and any other type uses IndexNum.
                    expression = Expression.Call(
                        indexedExpression.Type.Name == "String[]" ? FormulaMethods.IndexStr : FormulaMethods.IndexNum, indexedExpression,
                        indexRowNum, indexColumnNum
                    );
                    break;
                }
                default:
                    throw new NotSupportedException($"Aggregate function {node.Token} not supported, in formula \"{inputs.FormulaKey}\".");
            }

            return Instrument(node, expression, inputs, treeLevel);
        }

        private Expression BuildOperation(FormulaNode node, FormulaInputs inputs, int treeLevel,
                                          Action<ParameterExpression> lambdaParameterAction)
        {
            Expression expression;

            // Both operands are composed before the operator is examined, so their dependencies
            // are recorded even when the operator then turns out to be unsupported.
            var lhs = Compose(node.Children[TreeIndexes.Operation.LeftHandSide], inputs, treeLevel + 1, lambdaParameterAction);
            var rhs = Compose(node.Children[TreeIndexes.Operation.RightHandSide], inputs, treeLevel + 1, lambdaParameterAction);

            switch (node.Token)
            {
                case "+":
                    // Arithmetic and ordering operators coerce both sides to double; =, <> and &
                    // instead cast the two sides to match each other.
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.Add(lhs, rhs);
                    break;
                case "-":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.Subtract(lhs, rhs);
                    break;
                case "*":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.Multiply(lhs, rhs);
                    break;
                case "/":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    // Division is routed through FormulaMethods.Divide as the operator's
                    // implementing method, instead of plain double division.
                    expression = Expression.Divide(lhs, rhs, FormulaMethods.Divide);
                    break;
                case "=":
                    CoerceTypes(ref lhs, ref rhs);
                    expression = Expression.Equal(lhs, rhs);
                    break;
                case ">":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.GreaterThan(lhs, rhs);
                    break;
                case ">=":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.GreaterThanOrEqual(lhs, rhs);
                    break;
                case "<":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.LessThan(lhs, rhs);
                    break;
                case "<=":
                    CoerceTypes(ref lhs, ref rhs, typeof(double));
                    expression = Expression.LessThanOrEqual(lhs, rhs);
                    break;
                case "<>":
                    CoerceTypes(ref lhs, ref rhs);
                    expression = Expression.NotEqual(lhs, rhs);
                    break;
                case "&":
                    CoerceTypes(ref lhs, ref rhs);
                    // & matches the operand types and then calls a two-argument helper, unlike
                    // CONCATENATE, which boxes all its arguments into an array.
                    expression = Expression.Call(FormulaMethods.Concat, lhs, rhs);
                    break;
                default:
                    throw new NotSupportedException($"Formula operation {node.Token} not supported, in formula \"{inputs.FormulaKey}\".");
            }

            return Instrument(node, expression, inputs, treeLevel);
        }

        private Expression BuildAggregateConditional(FormulaNode node, FormulaInputs inputs, int treeLevel)
        {
            // The criterion node's text is rewritten into a comparison with the lambda placeholder
            // and parsed again with the same parser and context.
            var conditional = GetConditionalExpression(node.ToString());
            var conditionalTree = _formulaParser.Parse(conditional);
            var parameterExpressions = new List<ParameterExpression>();
            // Lambda parameters created while composing the reparsed criterion are collected
            // through the callback and become the lambda's parameters, in creation order. Example:
            // the criterion ">5" becomes __X__>5, and its lambda declares the object parameter
            // made for __X__.
            var lambda = Expression.Lambda(Compose(conditionalTree.Root, inputs, treeLevel + 1,
                                                   lambdaParameter => parameterExpressions.Add(lambdaParameter)),
                                           parameterExpressions);
            return Instrument(node, lambda, inputs, treeLevel);
        }

        private Expression BuildEmptyArgument(FormulaNode node, FormulaInputs inputs, int treeLevel)
        {
            ConstantExpression expression;

            // Each supported value type maps to its Optional<T>.Empty; AsOptional later sees these
            // as already optional and leaves them unchanged.
            if (node.ValueType == typeof(int))
            {
                expression = Expression.Constant(Optional<int>.Empty);
            }
            else if (node.ValueType == typeof(long))
            {
                expression = Expression.Constant(Optional<long>.Empty);
            }
            else if (node.ValueType == typeof(double))
            {
                expression = Expression.Constant(Optional<double>.Empty);
            }
            else if (node.ValueType == typeof(bool))
            {
                expression = Expression.Constant(Optional<bool>.Empty);
            }
            else if (node.ValueType == typeof(string))
            {
                expression = Expression.Constant(Optional<string>.Empty);
            }
            else if (node.ValueType == typeof(object))
            {
                expression = Expression.Constant(Optional<object>.Empty);
            }
            else
            {
                // A null ValueType is reported as "(null)", so building the message does not fail.
                throw new NotSupportedException($"The empty argument type {node.ValueType?.ToString() ?? "(null)"} is not supported, in formula \"{inputs.FormulaKey}\", node \"{node.Token}\".");
            }

            return Instrument(node, expression, inputs, treeLevel);
        }

        private string GetConditionalExpression(string conditionalText)
        {
            bool IsTextNumeric(string text)
            {
                // NumberStyles.Any is used with the culture captured at construction, so
                // separators and symbols are read as that culture writes them; a criterion that
                // parses is compared as a number.
                return decimal.TryParse(text, NumberStyles.Any, _numberCulture, out _);
            }

            // A criterion that starts, after optional whitespace, with <, > or = already holds its
            // operator and only gets the placeholder put in front. Examples: ">=10" gives
            // __X__>=10, "10" gives __X__=10, and "red" gives __X__="red".
            var rxOperator = new Regex(@"^\s*[<>=]");
            if (rxOperator.IsMatch(conditionalText))
                return LambdaParamStr + conditionalText;
            return IsTextNumeric(conditionalText)
                ? LambdaParamStr + "=" + conditionalText
                : LambdaParamStr + $"=\"{conditionalText}\"";
        }

        private Expression Instrument(FormulaNode node, Expression block, FormulaInputs inputs, int treeLevel)
        {
            // Outside debug the node's expression is returned unchanged, so normal formulas carry
            // no tracing calls.
            if (!inputs.IsDebug)
                return block;

            // The node's expression is wrapped in a parameterless lambda, so it is not evaluated
            // before Trace is called and Trace receives it as an expression to run.
            var innerBlock = Expression.Lambda(block);
            var tokenConstant = Expression.Constant(node.Token);
            var treeLevelConstant = Expression.Constant(treeLevel);

            // Trace is called generically with the node's result type and receives the data, the
            // token and the tree level along with the wrapped expression.
            return Expression.Call(inputs.Instrumenter, "Trace", new[] { block.Type }, inputs.Data, tokenConstant,
                treeLevelConstant, innerBlock);
        }
    }
}
