/*
 * Drives CalculationEngine end to end on the Build contexts. It covers initialization and lazy
 * loading, full recalculation and change application, error markers, pass limits, dependency
 * queries, type conversion, instrumentation and rule-flag formulas. Recalculations modify the data
 * in place, and tests inspect both that data and the returned delta.
 */
using System;
using System.Linq;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Diagnostics;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class EngineTests
    {
        private static CalculationEngine InitializedEngine(ConfigContext context, int maxRecalculations = 100)
        {
            var engine = Build.Engine(maxRecalculations);
            engine.Initialize(context);
            return engine;
        }

        [Fact]
        public void RecalculateAll_runs_the_chain_until_it_is_stable()
        {
            var engine = Build.Engine();
            Assert.True(engine.Initialize(Build.OrderContext()));
            var data = Build.OrderData();

            var delta = engine.RecalculateAll(data);

            // LineTotal gives 10*2 = 20 and 5.5*4 = 22, then Total gives (20+22)*(1-0.25) = 31.5,
            // so Total needs the LineTotals first.
            Assert.Equal(20.0, data["Items"][1]["LineTotal"]);
            Assert.Equal(22.0, data["Items"][2]["LineTotal"]);
            Assert.Equal(31.5, data["Order"][1]["Total"]);
            Assert.Equal(31.5, delta["Order"][1]["Total"]);
            // The delta holds computed values only; an untouched input such as Price is absent.
            Assert.False(delta["Items"][1].ContainsKey("Price"));
        }

        [Fact]
        public void Initialize_compiles_once_per_context_and_names_the_formulas_that_do_not_compile()
        {
            var context = Build.OrderContext();
            context.Formulas.Add("Bad", Build.Formula("PRODUCT([Items.Price])", "[Order.Product]"));
            var engine = Build.Engine();

            // The first call compiles and returns true; the same context again returns false. The
            // PRODUCT formula fails to compile without stopping the rest.
            Assert.True(engine.Initialize(context));
            Assert.False(engine.Initialize(context));
            Assert.True(engine.IsInitialized);
            Assert.Equal(new[] { "Bad" }, engine.CompilationFailures);

            var data = Build.OrderData();
            engine.RecalculateAll(data);
            Assert.Equal(31.5, data["Order"][1]["Total"]);

            var other = Build.Context("Price Qty LineTotal Discount Total");
            other.Formulas.Add("LineTotal", Build.Formula("[Price]*[Qty]*3", "[Items.LineTotal]"));
            // A different context is taken up again and returns true; its formula, 10*2*3 = 60,
            // replaces the old one.
            Assert.True(engine.Initialize(other));
            data = Build.OrderData();
            engine.RecalculateAll(data);
            Assert.Equal(60.0, data["Items"][1]["LineTotal"]);
        }

        [Fact]
        public void A_lazy_loader_loads_the_formulas_on_InitializeFormulas()
        {
            var engine = Build.Engine();
            var loads = 0;

            // With a loader, Initialize neither calls it nor marks the engine initialized.
            Assert.True(engine.Initialize(Build.Context("Price Qty LineTotal"), () => { loads++; return Build.OrderContext().Formulas; }));
            Assert.False(engine.IsInitialized);
            Assert.Equal(0, loads);
            // The loader runs once, on the first InitializeFormulas, which returns true. A second
            // call returns false without loading, and the context's formulas become the loaded
            // ones.
            Assert.True(engine.InitializeFormulas());
            Assert.False(engine.InitializeFormulas());
            Assert.True(engine.IsInitialized);
            Assert.Equal(1, loads);
            Assert.Equal(new[] { "LineTotal", "Total" }, engine.Context.Formulas.Keys);

            var failing = Build.Engine();
            var attempts = 0;
            failing.Initialize(Build.Context("Price Qty LineTotal"), () => ++attempts == 1 ? throw new InvalidOperationException("load failed") : Build.OrderContext().Formulas);
            // The loader's first-attempt exception propagates and leaves the engine uninitialized,
            // so the next InitializeFormulas retries and succeeds.
            Assert.Throws<InvalidOperationException>(() => failing.InitializeFormulas());
            Assert.False(failing.IsInitialized);
            Assert.True(failing.InitializeFormulas());
            Assert.True(failing.IsInitialized);
        }

        [Fact]
        public void Calls_before_the_formulas_are_initialized_throw_the_not_initialized_error()
        {
            var engine = Build.Engine();
            var path = new SelectionPath("Items/1/Qty");
            // Assert.Throws<Exception> needs the exact base Exception type, with this message,
            // before any Initialize.
            Assert.Equal("The calculation engine is not initialized.", Assert.Throws<Exception>(() => engine.ApplyChanges(new ConfigData(), new ConfigData())).Message);

            engine.Initialize(Build.OrderContext(), () => Build.OrderContext().Formulas);
            // After Initialize with a loader but before InitializeFormulas, the engine still
            // counts as not initialized.
            Assert.Equal("The calculation engine is not initialized.", Assert.Throws<Exception>(() => engine.GetAffectedSelectionPaths(new ConfigData(), path)).Message);
        }

        [Fact]
        public void ApplyChanges_converts_merges_recalculates_and_removes_deleted_selections()
        {
            var context = Build.OrderContext();
            context.Properties.Add("A", new PropertyContext { Type = typeof(double) });
            context.Formulas.Add("Unrelated", Build.Formula("[A]*2", "[Z.B]"));
            var engine = InitializedEngine(context);
            var data = Build.OrderData();
            data["Z"] = new CategoryData { [1] = Build.Selection(("A", 1.0)) };
            data["Notes"] = new CategoryData { [1] = Build.Selection(("Text", "hi")) };
            engine.RecalculateAll(data);
            data["Z"][1]["B"] = 99.0;
            // Items 1 gets Qty as text "3", Items 2 and Notes 1 get empty selections, and Items 3
            // is new.
            var changes = new ConfigData
            {
                ["Items"] = new CategoryData { [1] = Build.Selection(("Qty", "3")), [2] = new SelectionData(), [3] = Build.Selection(("Price", 2.0), ("Qty", 5.0)) },
                ["Notes"] = new CategoryData { [1] = new SelectionData() },
            };

            var delta = engine.ApplyChanges(data, changes);

            // Text "3" is converted to the double 3.0 before recalculation, so LineTotal is 10*3 =
            // 30 and the new Items 3 gets 2*5 = 10.
            Assert.Equal(3.0, data["Items"][1]["Qty"]);
            Assert.Equal(30.0, data["Items"][1]["LineTotal"]);
            Assert.Equal(10.0, data["Items"][3]["LineTotal"]);
            // Total sums 30 and 10 with Items 2 gone: 40*(1-0.25) = 30.
            Assert.Equal(30.0, data["Order"][1]["Total"]);
            // An empty selection in the changes deletes that selection; Notes loses its only
            // selection and disappears as a category.
            Assert.Equal(new[] { 1, 3 }, data["Items"].Keys);
            Assert.False(data.ContainsKey("Notes"));
            // Unrelated reads only A, which did not change, so it is not rerun and the overwritten
            // 99 stays.
            Assert.Equal(99.0, data["Z"][1]["B"]);
            Assert.Equal(3.0, delta["Items"][1]["Qty"]);
            Assert.Equal(30.0, delta["Order"][1]["Total"]);
            // Properties of the deleted Items 2, inputs and computed ones alike, appear in the
            // delta as the #WAITING! marker.
            Assert.Equal("#WAITING!", delta["Items"][2]["LineTotal"]);
            Assert.Equal("#WAITING!", delta["Items"][2]["Price"]);
            Assert.False(delta.ContainsKey("Z"));
        }

        [Fact]
        public void A_formula_run_stores_the_marker_of_its_error()
        {
            var context = Build.ItemsContext();
            context.Formulas.Add("Div", Build.Formula("[Price]/([Qty]-2)", "[Items.Div]"));
            context.Formulas.Add("Missing", Build.Formula("[Price]*[Missing]", "[Items.Missing]"));
            context.Formulas.Add("Index", Build.Formula("INDEX([Items.Price],1,[Qty])", "[Items.Index]"));
            context.Formulas.Add("Error", Build.Formula("VALUE([Name])", "[Items.Error]"));
            var engine = InitializedEngine(context);
            var data = Build.ItemsData();

            engine.RecalculateAll(data);

            // In Items 1, Qty 2 makes the divisor 0, stored as #DIV/0!; in Items 2, 5.5/(4-2) =
            // 2.75.
            Assert.Equal("#DIV/0!", data["Items"][1]["Div"]);
            Assert.Equal(2.75, data["Items"][2]["Div"]);
            // [Missing] names no context property and has no value in Items 1, giving #REF!.
            Assert.Equal("#REF!", data["Items"][1]["Missing"]);
            // INDEX takes Qty as the index: 2 picks 5.5 for Items 1, while Items 2's 4 is past the
            // two prices and gives #REF!.
            Assert.Equal(5.5, data["Items"][1]["Index"]);
            Assert.Equal("#REF!", data["Items"][2]["Index"]);
            // VALUE of the text "A" fails and is stored as #ERROR!.
            Assert.Equal("#ERROR!", data["Items"][1]["Error"]);
        }

        [Fact]
        public void A_path_that_holds_RECALC_is_run_again_on_each_pass_up_to_MaxRecalculations()
        {
            var context = Build.Context("B C");
            context.Formulas.Add("B", Build.Formula("[C]+1", "[X.B]"));
            var engine = InitializedEngine(context, maxRecalculations: 3);
            var data = new ConfigData { ["X"] = new CategoryData { [1] = Build.Selection(("C", "#RECALC!")) } };
            var instrumenter = new CalculationInstrumenter();

            engine.RecalculateAll(data, instrumenter);

            Assert.Equal("#RECALC!", data["X"][1]["B"]);
            // C holds #RECALC!, so B = C+1 does too and its path is run again each pass. The run
            // stops only at MaxRecalculations, leaving three stack entries.
            Assert.Equal(3, instrumenter.Diagnostics.CalculationStack.Count);
        }

        [Fact]
        public void Dependency_queries_name_the_affected_paths_formulas_and_bindings()
        {
            var context = Build.OrderContext();
            var engine = InitializedEngine(context);
            var data = Build.OrderData();
            engine.RecalculateAll(data);

            // Only the formula reading Qty directly is listed; Order/1/Total, which reads
            // LineTotal, is not.
            Assert.Equal(new[] { "Items/1/LineTotal" }, engine.GetAffectedSelectionPaths(data, new SelectionPath("Items/1/Qty")).Select(p => p.ToString()));
            // Several changed paths come back in one list: Price feeds Items 2's LineTotal, and
            // Discount feeds Order Total.
            Assert.Equal(new[] { "Items/2/LineTotal", "Order/1/Total" },
                engine.GetAffectedSelectionPaths(data, new[] { new SelectionPath("Items/2/Price"), new SelectionPath("Order/1/Discount") }).Select(p => p.ToString()));
            // The absolute [Items.LineTotal] finds Total; the relative [Qty] finds LineTotal,
            // which reads Qty relatively.
            Assert.Equal(new[] { "Total" }, engine.GetFormulasReferencingProperties(new[] { new PropertyReference("[Items.LineTotal]") }));
            Assert.Equal(new[] { "LineTotal" }, engine.GetFormulasReferencingProperties(new[] { new PropertyReference("[Qty]") }));
            Assert.Equal("Order.Total", engine.GetPropertiesSourcedByFormulas(new[] { "Total" }).Single().PropRef.ToString());

            var formula = Build.Compiler().Compile(context.Formulas["Total"].Code, context);
            // Resolved from Order/1/Total, the aggregate argument gives selectionless
            // Items//LineTotal, while Order.Discount, in the same category, keeps selection 1.
            Assert.Equal(new[] { "Items//LineTotal", "Order/1/Discount" },
                CalculationEngine.ResolveSelectionPathsForFormula(data, new SelectionPath("Order/1/Total"), formula).Select(p => p.ToString()));
        }

        [Fact]
        public void ConvertType_gives_the_property_type_and_leaves_special_values_and_unknown_keys()
        {
            var engine = InitializedEngine(Build.Context("Qty", ("When", typeof(DateTime)), ("Name", typeof(string))));
            var data = new ConfigData { ["X"] = new CategoryData { [1] = Build.Selection(("Qty", "3"), ("When", "2020-05-17T10:00:00Z"), ("Name", 5), ("Other", "7")) } };

            engine.ConvertTypes(data);

            // Each value is converted to its property's type; Other, unknown to the context, stays
            // text.
            Assert.Equal(3.0, data["X"][1]["Qty"]);
            var when = (DateTime)data["X"][1]["When"];
            // The trailing Z yields a DateTime of kind Utc at 10:00.
            Assert.Equal((DateTimeKind.Utc, new DateTime(2020, 5, 17, 10, 0, 0)), (when.Kind, when));
            Assert.Equal("5", data["X"][1]["Name"]);
            Assert.Equal("7", data["X"][1]["Other"]);
            // A marker is left as it is even for a double property, and an unknown key returns the
            // value unchanged.
            Assert.Equal("#REF!", engine.ConvertType("Qty", "#REF!"));
            Assert.Equal("7", engine.ConvertType("Unknown", "7"));
            // The PropertyContext overload needs no context entry; type int turns "7" into 7.
            Assert.Equal(7, engine.ConvertType(new PropertyContext { Type = typeof(int) }, "7"));
        }

        [Fact]
        public void A_CalculationInstrumenter_records_each_pass_and_the_tree_of_a_debug_formula()
        {
            var context = Build.OrderContext();
            context.Formulas.Add("Debug", new FormulaRecord { Code = "IF([Price]>6,[Price]*2,0)", IsDebug = true });
            context.Formulas["Debug"].BoundProperties.Add(new PropertyBinding { PropRef = new PropertyReference("[Items.Debug]") });
            context.Formulas.Add("Copy", new FormulaRecord { Code = "[Price]", IsDebug = true });
            context.Formulas["Copy"].BoundProperties.Add(new PropertyBinding { PropRef = new PropertyReference("[Items.Copy]") });
            var engine = InitializedEngine(context);
            var data = Build.OrderData();
            var instrumenter = new CalculationInstrumenter();

            engine.RecalculateAll(data, instrumenter);

            var diagnostics = instrumenter.Diagnostics;
            Assert.True(diagnostics.ElapsedTicks > 0);
            // Two passes are recorded; the first includes LineTotal at Items/2, 5.5*4 = 22, beside
            // the debug formulas.
            Assert.Equal(2, diagnostics.CalculationStack.Count);
            var firstPass = diagnostics.CalculationStack[0].FormulaStack;
            Assert.Contains(firstPass, t => t.FormulaKey == "LineTotal" && t.SelectionPath.ToString() == "Items/2/LineTotal" && (double)t.Result == 22.0);
            var taken = firstPass.Single(t => t.SelectionPath.ToString() == "Items/1/Debug");
            // Items 1 has Price 10 > 6, so IF yields 10*2 = 20 and its tree shows the condition
            // and the taken branch.
            Assert.Equal((20.0, "IF"), ((double)taken.Result, taken.DiagnosticTree.Root.Token));
            Assert.Equal(new[] { ">", "*" }, taken.DiagnosticTree.Root.Children.Select(c => c.Token));
            var notTaken = firstPass.Single(t => t.SelectionPath.ToString() == "Items/2/Debug").DiagnosticTree.Root;
            // Items 2 has Price 5.5, so the then branch never ran and holds the shared NullNode,
            // while the else branch shows the constant 0.
            Assert.Same(DiagnosticFormulaNode.NullNode, notTaken.Children[1]);
            Assert.Equal("0", notTaken.Children[2].Token);
            Assert.Equal("[Price]", firstPass.First(t => t.FormulaKey == "Copy").DiagnosticTree.Root.Token);

            instrumenter = new CalculationInstrumenter();
            engine.ApplyChanges(data, new ConfigData { ["Items"] = new CategoryData { [1] = Build.Selection(("Qty", 3.0)) } }, instrumenter);
            // The first pass of ApplyChanges records the changes it started from.
            Assert.Equal(3.0, instrumenter.Diagnostics.CalculationStack[0].Changes["Items"][1]["Qty"]);
            // That pass ran only LineTotal at Items 1: 10*3 = 30.
            Assert.Equal(30.0, instrumenter.Diagnostics.CalculationStack[0].FormulaStack.Single().Result);
        }

        [Fact]
        public void A_rule_flag_formula_reads_the_flags_inputs_and_keeps_its_result_out_of_the_delta()
        {
            var context = Build.Context("Qty");
            var record = new FormulaRecord { Code = "[Qty]>1", RuleFlagIds = ("Items", "RF1") };
            // ForRuleFlag turns the binding into RF1.Flag, marked as a rule-flag reference.
            record.BoundProperties.Add(new PropertyBinding { PropRef = new PropertyReference("[Flag]").ForRuleFlag("RF1") });
            context.Formulas.Add("Flag", record);
            var engine = InitializedEngine(context);
            var data = new ConfigData { ["RF1"] = new CategoryData { [1] = Build.Selection(("Qty", 2.0)) } };

            var delta = engine.RecalculateAll(data);

            // The result of 2 > 1 is stored in RuleFormulas under its path text, not in the
            // selection, and does not reach the delta.
            Assert.Equal(true, data.RuleFormulas["RF1/1/Flag"]);
            Assert.False(data["RF1"][1].ContainsKey("Flag"));
            Assert.Empty(delta);
        }
    }
}
