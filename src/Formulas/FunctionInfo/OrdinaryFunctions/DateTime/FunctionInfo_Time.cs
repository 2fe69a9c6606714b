using System;
using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;
using System.Linq.Expressions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.DateTime
{
  /// <summary>
  /// Maps the formula name TIME to the method Time in OrdinaryFunctions; the method is resolved by
  /// this string, so renaming the method without updating it breaks every formula that uses TIME.
  /// </summary>
  internal class FunctionInfo_Time : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "TIME";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Time";
  }
}
