using Renlerio.CalcEngine.Formulas.FunctionInfo;
using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Logical
{
  /// <summary>
  /// Maps the formula name ISLOGICAL to the method Islogical in OrdinaryFunctions; the casing of the
  /// method name must match this string exactly, or the lookup fails.
  /// </summary>
  internal class FunctionInfo_Islogical : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "ISLOGICAL";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Islogical";
  }
}
