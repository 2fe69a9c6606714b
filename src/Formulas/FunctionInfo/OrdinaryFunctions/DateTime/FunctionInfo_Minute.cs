using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;
using System;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.DateTime
{
  /// <summary>
  /// Maps the formula name MINUTE to the method Minute in OrdinaryFunctions; the method is resolved
  /// by this string, so both names must change together.
  /// </summary>
  internal class FunctionInfo_Minute : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "MINUTE";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Minute";
  }
}
