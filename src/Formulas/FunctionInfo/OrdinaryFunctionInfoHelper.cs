/*
 * Builds the list of ordinary function descriptions by category. Each category is a lazy iterator
 * that constructs a new description object as the enumerator reaches it. EnumFunctions chains the
 * categories in a fixed order: date/time, financial, logical, mathematical, text, then others.
 * Nothing is constructed until a consumer enumerates, and enumerating twice produces distinct
 * instances. Only classes yielded here appear in this list, so a new function needs both its
 * description class and a yield line in the matching category.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.CalcEngine.Formulas.FunctionInfo
{
    internal static class OrdinaryFunctionInfoHelper
    {
        /// <summary>
        /// Starting from an empty sequence lets every category be appended with the same Concat
        /// call. The order of those calls fixes the order of the combined list, so DATE comes first
        /// and VALUE last.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumFunctions()
        {
            return Enumerable.Empty<FunctionInfoBase>()
                .Concat(EnumDateTimeFunctions())
                .Concat(EnumFinancialFunctions())
                .Concat(EnumLogicalFunctions())
                .Concat(EnumMathematicalFunctions())
                .Concat(EnumTextFunctions())
                .Concat(EnumOtherFunctions())
                ;
        }

        /// <summary>
        /// Yields the 13 date and time descriptions in alphabetical order of class name. Keeping
        /// that order makes a missing or duplicated entry easy to spot.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumDateTimeFunctions()
        {
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Date();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Datevalue();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Day();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Hour();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Minute();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Month();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Now();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Second();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Time();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Timevalue();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Today();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Weekday();
            yield return new OrdinaryFunctions.DateTime.FunctionInfo_Year();
            yield break;
        }

        /// <summary>
        /// Yields the 8 financial descriptions, also alphabetical by class name.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumFinancialFunctions()
        {
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Fv();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Ipmt();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Nper();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Pmt();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Ppmt();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Pv();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Rate();
            yield return new OrdinaryFunctions.Financial.FunctionInfo_Vdb();
            yield break;
        }

        /// <summary>
        /// Yields the 2 logical descriptions.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumLogicalFunctions()
        {
            yield return new OrdinaryFunctions.Logical.FunctionInfo_Islogical();
            yield return new OrdinaryFunctions.Logical.FunctionInfo_Not();
            yield break;
        }

        /// <summary>
        /// Yields the 30 mathematical descriptions alphabetically, with ATAN2 placed after ATAN and
        /// LOG10 after LOG.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumMathematicalFunctions()
        {
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Abs();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Acos();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Asin();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Atan();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Atan2();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Ceiling();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Cos();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Cosh();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Degrees();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Even();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Exp();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Fact();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Floor();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Int();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Ln();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Log();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Log10();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Mod();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Odd();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Pi();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Radians();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Rand();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Round();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Sign();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Sin();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Sinh();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Sqrt();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Tan();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Tanh();
            yield return new OrdinaryFunctions.Mathematical.FunctionInfo_Trunc();
            yield break;
        }

        /// <summary>
        /// Yields the 20 text descriptions alphabetically by class name.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumTextFunctions()
        {
            yield return new OrdinaryFunctions.Text.FunctionInfo_Char();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Clean();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Code();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Dollar();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Exact();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Find();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Fixed();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Left();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Len();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Lower();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Mid();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Proper();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Replace();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Rept();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Right();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Substitute();
            yield return new OrdinaryFunctions.Text.FunctionInfo_T();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Text();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Trim();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Upper();
            yield break;
        }

        /// <summary>
        /// Yields N and VALUE. VALUE's class sits in the Text namespace but is listed among these,
        /// so it comes last in the combined list.
        /// </summary>
        internal static IEnumerable<FunctionInfoBase> EnumOtherFunctions()
        {
            yield return new OrdinaryFunctions.Other.FunctionInfo_N();
            yield return new OrdinaryFunctions.Text.FunctionInfo_Value();
            yield break;
        }
    }
}
