using Renlerio.CalcEngine.Formulas.FunctionInfo;
using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Mathematical
{
  /// <summary>
  /// Maps the formula name DEGREES to the method Degrees in OrdinaryFunctions; the method is
  /// looked up by name, so a rename on either side breaks the link.
  /// </summary>
  internal class FunctionInfo_Degrees : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "DEGREES";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "Degrees";
  }
}
