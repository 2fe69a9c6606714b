/*
 * Builds a service provider with the engine registered from an in-memory setting and initializes
 * the engine with a context of five double properties and two formulas. It then recalculates a
 * two-item order and prints every path and value, before and after one set of changes. Initialize
 * runs before any recalculation, and both recalculations work on the same data object.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Renlerio.CalcEngine;
using Renlerio.CalcEngine.Context;
using Renlerio.CalcEngine.Data;
using Renlerio.CalcEngine.Extensions;

// Registers the engine, recalculates an order of two lines, then applies a change, a new line and a deletion.
var configuration = new ConfigurationBuilder()
    .AddInMemoryCollection(new Dictionary<string, string> { ["calculationEngine:MaxRecalculations"] = "10" })
    .Build();
var services = new ServiceCollection().AddLogging().AddCalcEngine(configuration).BuildServiceProvider();
var engine = services.GetRequiredService<ICalculationEngine>();

var context = new ConfigContext { Id = "example", PublishDate = DateTime.UtcNow };
foreach (var property in new[] { "Price", "Qty", "LineTotal", "Discount", "Total" })
{
    context.Properties.Add(property, new PropertyContext { Type = typeof(double) });
}

context.Formulas.Add("LineTotal", Formula("[Price]*[Qty]", "[Items.LineTotal]"));
// With the data below, the line totals are 10*2=20 and 5.5*4=22, so Total is 42*(1-0.25)=31.5.
context.Formulas.Add("Total", Formula("SUM([Items.LineTotal])*(1-[Order.Discount])", "[Order.Total]"));
engine.Initialize(context);

var data = new ConfigData
{
    ["Items"] = new CategoryData { [1] = Selection(("Price", 10.0), ("Qty", 2.0)), [2] = Selection(("Price", 5.5), ("Qty", 4.0)) },
    ["Order"] = new CategoryData { [1] = Selection(("Discount", 0.25)) },
};
engine.RecalculateAll(data);
Console.WriteLine("After RecalculateAll:");
Console.WriteLine(data.ToDebugString());

// Item 2 comes with no properties, which ConfigData.Merge takes as a deletion, and Qty arrives as
// text.
var changes = new ConfigData
{
    ["Items"] = new CategoryData { [1] = Selection(("Qty", "3")), [2] = new SelectionData(), [3] = Selection(("Price", 2.0), ("Qty", 5.0)) },
};
engine.ApplyChanges(data, changes);
Console.WriteLine();
Console.WriteLine("After ApplyChanges:");
Console.WriteLine(data.ToDebugString());

static FormulaRecord Formula(string code, string boundProperty) => new FormulaRecord
{
    Code = code,
    BoundProperties = { new PropertyBinding { PropRef = new PropertyReference(boundProperty) } },
};

static SelectionData Selection(params (string Key, object Value)[] properties)
{
    var selection = new SelectionData();
    foreach (var (key, value) in properties)
    {
        // The indexer is used, so a key given twice keeps its last value.
        selection[key] = value;
    }

    return selection;
}
