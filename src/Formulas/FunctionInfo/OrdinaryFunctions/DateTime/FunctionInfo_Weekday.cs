using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;
using System;
using System.Linq.Expressions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.DateTime
{
  /// <summary>
  /// Maps the formula name WEEKDAY to the method Weekday in OrdinaryFunctions, which the numbering
  /// helpers in OrdinaryFunctionHelpers support; the method is resolved by this string.
  /// </summary>
  internal class FunctionInfo_Weekday : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "WEEKDAY";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Weekday";
  }
}
