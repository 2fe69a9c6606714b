using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;
using System;
using System.Linq.Expressions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.DateTime
{
  /// <summary>
  /// Maps the formula name DATEVALUE to the method Datevalue in OrdinaryFunctions; the method is
  /// resolved by this string, so its spelling and casing must match the method exactly.
  /// </summary>
  internal class FunctionInfo_Datevalue : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "DATEVALUE";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Datevalue";
  }
}
