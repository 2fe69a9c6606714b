/*
 * Checks that formulas using functions or tokens the engine does not know itself are handed to the
 * context's IExternalFunctionExecutor, and that each kind of reply lands in the data as a value or
 * as error text. A stub executor records every call together with the selection path it ran at, so
 * the test can check both where a formula was evaluated and what it wrote. RecalculateAll must
 * follow Initialize, because the formulas are registered on the context that Initialize receives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.SpecialValues;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class ExternalFunctionTests
    {
        /// <summary>
        /// A caller's executor: DOUBLE doubles its argument, TOTAL sums its aggregate argument,
        /// PENDING answers Waiting; [@Rate] is 0.5 and any other token is invalid.
        /// </summary>
        private class Executor : IExternalFunctionExecutor
        {
            public List<string> Calls { get; } = new List<string>();

            public (ExternalFunctionExecutionFlags flags, object result) Execute(ExternalFunctionContext context, string functionName, object[] arguments)
            {
                Calls.Add($"{functionName}({string.Join(",", arguments)}) at {context.SelectionPath}");
                switch (functionName)
                {
                    case "DOUBLE": return (ExternalFunctionExecutionFlags.None, (double)arguments[0] * 2);
                    case "TOTAL": return (ExternalFunctionExecutionFlags.None, ((double[])arguments[0]).Sum());
                    // The SpecialValue flag makes the engine read the result as a special value
                    // rather than as data. The test expects Waiting to reach the cell as "#REF!".
                    case "PENDING": return (ExternalFunctionExecutionFlags.SpecialValue, SpecialValue.Waiting);
                    default: return (ExternalFunctionExecutionFlags.FunctionNotFound, null);
                }
            }

            /// <summary>
            /// The node type must match as well as the text. [&amp;Bad] parses as an
            /// ExternalIdentifier, so it gets InvalidToken and Bad ends as "#ERROR!".
            /// </summary>
            public (ExternalTokenEvaluationFlags flags, object result) EvaluateToken(ExternalFunctionContext context, string tokenText, FormulaNodeType nodeType) =>
                tokenText == "[@Rate]" && nodeType == FormulaNodeType.ExternalExpression
                    ? (ExternalTokenEvaluationFlags.None, 0.5)
                    : (ExternalTokenEvaluationFlags.InvalidToken, null);

            public bool IsAggregateFunction(string functionName) => functionName == "TOTAL";

            public bool IsAggregateArgument(string functionName, int argumentIndex) => functionName == "TOTAL" && argumentIndex == 0;

            public Type GetArgumentType(string functionName, int argumentIndex) => null;
        }

        [Fact]
        public void External_functions_and_tokens_run_through_the_callers_executor()
        {
            var executor = new Executor();
            var context = Build.ItemsContext();
            context.ExternalFunctions = executor;
            context.Formulas.Add("Double", Build.Formula("DOUBLE([Price])", "[Items.Doubled]"));
            context.Formulas.Add("Total", Build.Formula("TOTAL([Items.Price])", "[Order.Total]"));
            context.Formulas.Add("Pending", Build.Formula("PENDING([Qty])", "[Items.Pending]"));
            context.Formulas.Add("Unknown", Build.Formula("UNKNOWN([Qty])", "[Items.Unknown]"));
            context.Formulas.Add("Rate", Build.Formula("[@Rate]*[Qty]", "[Items.Rated]"));
            context.Formulas.Add("Bad", Build.Formula("CONCATENATE([&Bad],[Discount])", "[Order.Bad]"));
            var engine = Build.Engine();
            engine.Initialize(context);
            var data = Build.ItemsData();

            // Worked values: Price 5.5 on row 2 doubles to 11. Rated on row 2 is 0.5 times Qty =
            // 2, so Qty there is 4. Total 15.5 is what TOTAL sums from the array of Items prices.
            engine.RecalculateAll(data);

            Assert.Contains("DOUBLE(5.5) at Items/2/Doubled", executor.Calls);
            Assert.Equal(11.0, data["Items"][2]["Doubled"]);
            Assert.Equal(15.5, data["Order"][1]["Total"]);
            Assert.Equal("#REF!", data["Items"][1]["Pending"]);
            Assert.Equal("#NAME?", data["Items"][1]["Unknown"]);
            Assert.Equal(2.0, data["Items"][2]["Rated"]);
            Assert.Equal("#ERROR!", data["Order"][1]["Bad"]);
        }
    }
}
