using Renlerio.CalcEngine.Formulas.FunctionInfo;
using Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions;
using System.Linq.Expressions;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo.OrdinaryFunctions.Logical
{
  /// <summary>
  /// Maps the formula name AND to the method And in OrdinaryFunctions; the method is looked up by
  /// this string, so renaming either side breaks the link.
  /// </summary>
  internal class FunctionInfo_And : OrdinaryFunctionInfoBase
  {
    /// <summary>
    /// Gets the name of the function that this information is about when it is
    /// parsed from a formula.
    /// </summary>
    /// <value>The name.</value>
    internal override string Name => "AND";

    /// <summary>
    /// Gets the name of the method in <see cref="Renlerio.CalcEngine.Formulas.FunctionImplementations.OrdinaryFunctions"/>
    /// that implements the function.
    /// </summary>
    /// <value>The name of the implementation method.</value>
    protected override string ImplementationMethodName => "And";
  }
}
