/*
 * Supplies the tests with a parser, compiler and engine wired with null loggers. Helpers build
 * contexts, formula records, selections and two sample data sets. The engine is configured through
 * Options.Create with a chosen MaxRecalculations.
 */
using System;
using Microsoft.Extensions.Logging.Abstractions;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.Formulas.Parsing;
using Renlerio.CalcEngine.Options;
using OptionsFactory = Microsoft.Extensions.Options.Options;

namespace Renlerio.CalcEngine.Tests
{
    /// <summary>
    /// Builds the contexts, data and engines that the tests run on.
    /// </summary>
    internal static class Build
    {
        public static FormulaParser Parser() => new FormulaParser(NullLogger<FormulaParser>.Instance);

        public static FormulaCompiler Compiler() => new FormulaCompiler(Parser(), NullLogger<FormulaCompiler>.Instance);

        /// <summary>
        /// The default of 100 matches CalculationEngineOptions; EngineTests lowers it to cap
        /// recalculation passes.
        /// </summary>
        public static CalculationEngine Engine(int maxRecalculations = 100) => new CalculationEngine(
            Compiler(),
            OptionsFactory.Create(new CalculationEngineOptions { MaxRecalculations = maxRecalculations }),
            NullLogger<CalculationEngine>.Instance);

        /// <summary>
        /// A context whose properties are all doubles but those given with another type.
        /// </summary>
        public static ConfigContext Context(string doubles, params (string Key, Type Type)[] others)
        {
            // A new Guid id per call gives each built context a distinct identity.
            var context = new ConfigContext { Id = Guid.NewGuid().ToString() };
            // Keys are separated by spaces. RemoveEmptyEntries drops the empties that repeated
            // spaces would produce, so "Price  Qty" yields two keys.
            foreach (var key in doubles.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                context.Properties.Add(key, new PropertyContext { Type = typeof(double) });
            }

            foreach (var (key, type) in others)
            {
                context.Properties.Add(key, new PropertyContext { Type = type });
            }

            return context;
        }

        /// <summary>
        /// Builds a formula record bound to zero or more properties.
        /// </summary>
        public static FormulaRecord Formula(string code, params string[] boundProperties)
        {
            var record = new FormulaRecord { Code = code };
            foreach (var boundProperty in boundProperties)
            {
                // Each bound property text is parsed by PropertyReference, so "[Items.LineTotal]"
                // binds category Items, property LineTotal.
                record.BoundProperties.Add(new PropertyBinding { PropRef = new PropertyReference(boundProperty) });
            }

            return record;
        }

        public static SelectionData Selection(params (string Key, object Value)[] properties)
        {
            var selection = new SelectionData();
            foreach (var (key, value) in properties)
            {
                selection[key] = value;
            }

            return selection;
        }

        /// <summary>
        /// The README's order: a line total on each item and an order total over them.
        /// </summary>
        public static ConfigContext OrderContext()
        {
            var context = Context("Price Qty LineTotal Discount Total");
            // The references are relative, so each item's LineTotal uses that item's own Price and
            // Qty: 10*2 = 20 and 5.5*4 = 22.
            context.Formulas.Add("LineTotal", Formula("[Price]*[Qty]", "[Items.LineTotal]"));
            // SUM over the aggregate reads LineTotal of every item, and Order.Discount scales it:
            // (20+22)*(1-0.25) = 31.5.
            context.Formulas.Add("Total", Formula("SUM([Items.LineTotal])*(1-[Order.Discount])", "[Order.Total]"));
            return context;
        }

        /// <summary>
        /// Inputs only; LineTotal and Total are absent until the engine computes them.
        /// </summary>
        public static ConfigData OrderData() => new ConfigData
        {
            ["Items"] = new CategoryData { [1] = Selection(("Price", 10.0), ("Qty", 2.0)), [2] = Selection(("Price", 5.5), ("Qty", 4.0)) },
            ["Order"] = new CategoryData { [1] = Selection(("Discount", 0.25)) },
        };

        /// <summary>
        /// Items 1 and 2 (Price 10 and 5.5, Qty 2 and 4, Color red and blue, Name A and B) and an
        /// Order with a Discount of 0.25.
        /// </summary>
        public static ConfigData ItemsData() => new ConfigData
        {
            ["Items"] = new CategoryData
            {
                [1] = Selection(("Price", 10.0), ("Qty", 2.0), ("Color", "red"), ("Name", "A")),
                [2] = Selection(("Price", 5.5), ("Qty", 4.0), ("Color", "blue"), ("Name", "B")),
            },
            ["Order"] = new CategoryData { [1] = Selection(("Discount", 0.25)) },
        };

        /// <summary>
        /// Matches ItemsData, with Price, Qty, Discount and Payment as doubles and Color and Name
        /// as strings. Payment is typed though ItemsData holds no value for it.
        /// </summary>
        public static ConfigContext ItemsContext() =>
            Context("Price Qty Discount Payment", ("Color", typeof(string)), ("Name", typeof(string)));
    }
}
