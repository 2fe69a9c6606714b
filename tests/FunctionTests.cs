/*
 * Runs table-driven checks of the built-in worksheet functions. Each case is compiled and run
 * against a shared sample data set, and the result is compared with a boxed double, bool or
 * string, so both the value and its runtime type must match. Further checks cover RATE's answer,
 * functions that depend on the clock, the culture or randomness, and the error raised when a
 * required argument is empty.
 */
using System;
using Renlerio.CalcEngine.Data;
using Xunit;

namespace Renlerio.CalcEngine.Tests
{
    public class FunctionTests
    {
        /// <summary>
        /// Negative operands are written as 0-x because the parser rejects unary minus. The
        /// financial expectations have two decimals and are compared exactly, so those functions
        /// must return rounded values. For example, PV of the rounded payment -88.85 comes back as
        /// 1000.01.
        /// </summary>
        [Theory]
        [InlineData("DATE(2020,5,17)", 43968.0)]
        [InlineData("DATEVALUE(\"2020-05-17\")", 43968.0)]
        [InlineData("DAY(43968)", 17.0)]
        [InlineData("HOUR(\"13:45:30\")", 13.0)]
        [InlineData("MINUTE(\"13:45:30\")", 45.0)]
        [InlineData("MONTH(43968)", 5.0)]
        [InlineData("SECOND(\"13:45:30\")", 30.0)]
        [InlineData("TIME(6,0,0)", 0.25)]
        [InlineData("TIMEVALUE(\"18:00:00\")", 0.75)]
        [InlineData("WEEKDAY(43968)+WEEKDAY(43968,2)*10", 71.0)]
        [InlineData("YEAR(\"2020-05-17\")", 2020.0)]
        [InlineData("FV(0.01,12,0-100)", 1268.25)]
        [InlineData("IPMT(0.01,1,12,1000)", -10.0)]
        [InlineData("IPMT(0.01,1,12,1000,0,1)+IPMT(0.01,2,12,1000,0,1)", -9.12)]
        [InlineData("ROUND(NPER(0.01,0-88.85,1000),2)", 12.0)]
        [InlineData("PMT(0.01,12,1000)", -88.85)]
        [InlineData("PMT(0.01,12,1000,,)", -88.85)]
        [InlineData("PMT(0.01,12,1000,,1)", -87.97)]
        [InlineData("PPMT(0.01,1,12,1000)", -78.85)]
        [InlineData("PV(0.01,12,0-88.85)", 1000.01)]
        [InlineData("VDB(1000,100,5,0,1)", 400.0)]
        [InlineData("VDB(1000,500,10,3,4)", 1.71)]
        [InlineData("ISLOGICAL([Flag])", true)]
        [InlineData("NOT(0)", true)]
        [InlineData("NOT(TRUE)", false)]
        [InlineData("ABS(0-3)+ACOS(1)+ASIN(0)+ATAN(0)", 3.0)]
        [InlineData("ROUND(ATAN2(0,1)*2,6)", 3.141593)]
        [InlineData("CEILING(2.3,1)+COS(0)+COSH(0)", 5.0)]
        [InlineData("DEGREES(PI())", 180.0)]
        [InlineData("EVEN(3)+EXP(0)+FACT(5)", 125.0)]
        [InlineData("FACT(21)", 51090942171709440000.0)]
        [InlineData("FLOOR(2.7,1)+INT(2.7)+LN(1)", 4.0)]
        [InlineData("LOG(100)+LOG(8,2)+LOG10(1000)", 8.0)]
        [InlineData("MOD(0-1,3)+ODD(2)", 5.0)]
        [InlineData("RADIANS(180)", Math.PI)]
        [InlineData("ROUND(1234.567,2)", 1234.57)]
        [InlineData("ROUND(1234,0-2)", 1200.0)]
        [InlineData("SIGN(0-2)+SIN(0)+SINH(0)+SQRT(16)+TAN(0)+TANH(0)", 3.0)]
        [InlineData("TRUNC(2.789,1)+TRUNC(2.7)", 4.7)]
        [InlineData("CHAR(65)", "A")]
        [InlineData("CLEAN(\"a\"&CHAR(7)&\"b\")", "ab")]
        [InlineData("CODE(\"A\")", 65.0)]
        [InlineData("EXACT(\"a\",\"A\")", false)]
        [InlineData("FIND(\"b\",\"abcb\")+FIND(\"b\",\"abcb\",3)*10", 42.0)]
        [InlineData("FIXED(1234.567,1,TRUE)", "1234.6")]
        [InlineData("LEFT(\"abc\",2)&LEFT(\"abc\")", "aba")]
        [InlineData("LEN(\"abc\")", 3.0)]
        [InlineData("LOWER(\"ABC\")&UPPER(\"def\")", "abcDEF")]
        [InlineData("MID(\"abcdef\",2,3)", "bcd")]
        [InlineData("PROPER(\"o'neil smith\")", "O'Neil Smith")]
        [InlineData("REPLACE(\"abcdef\",2,3,\"X\")", "aXef")]
        [InlineData("REPT(\"ab\",3)", "ababab")]
        [InlineData("RIGHT(\"abc\",2)", "bc")]
        [InlineData("SUBSTITUTE(\"a-b-c\",\"-\",\"+\")&SUBSTITUTE(\"a-b-c\",\"-\",\"+\",2)", "a+b+ca-b+c")]
        [InlineData("T(\"x\")&T(1)", "x")]
        [InlineData("TRIM(\"  a  b \")", "a b")]
        [InlineData("N(5)+N(\"7\")+N(TRUE)", 13.0)]
        [InlineData("VALUE(\"12.5\")", 12.5)]
        public void Each_function_gives_its_value(string formula, object expected)
        {
            // The ISLOGICAL case reads this Flag. Several cases pack functions into one sum so
            // each digit shows one result: FIND gives 2, and 4 when searching from position 3,
            // hence 42. WEEKDAY gives 1 by default and 7 with type 2, hence 71. N must read "7" as
            // 7 and TRUE as 1 to reach 13.
            var data = Build.ItemsData();
            data["Items"][1]["Flag"] = true;

            Assert.Equal(expected, CompileTests.Run(formula, data));
        }

        [Fact]
        public void RATE_settles_on_the_rate_of_the_annuity_in_each_form()
        {
            var data = Build.ItemsData();
            data["Items"][1]["Payment"] = -88.85;

            // RATE is checked to four decimal places. Leaving fv and type out, or passing 0 for
            // them, must settle on the same 0.01.
            foreach (var formula in new[] { "RATE(12,[Payment],1000)", "RATE(12,[Payment],1000,0)", "RATE(12,[Payment],1000,0,0)" })
            {
                Assert.Equal(0.01, (double)CompileTests.Run(formula, data), 4);
            }
        }

        [Fact]
        public void Functions_that_read_the_clock_the_culture_or_chance()
        {
            // These expectations come from the clock and the current culture at run time. FIXED
            // without its third argument keeps the "N1" group separators, unlike the theory case
            // that passes TRUE.
            Assert.Equal(DateTime.Today.ToOADate(), CompileTests.Run("TODAY()"));
            Assert.InRange((double)CompileTests.Run("NOW()"), DateTime.Now.AddMinutes(-1).ToOADate(), DateTime.Now.ToOADate());
            Assert.InRange((double)CompileTests.Run("RAND()"), 0, 1);
            Assert.Equal(1234.5.ToString("C"), CompileTests.Run("DOLLAR(1234.5)"));
            Assert.Equal(3.14159.ToString("0.00"), CompileTests.Run("TEXT(3.14159,\"0.00\")"));
            Assert.Equal(1234.567.ToString("N1"), CompileTests.Run("FIXED(1234.567,1)"));
        }

        [Fact]
        public void A_required_argument_left_empty_gives_the_error_that_names_it()
        {
            // The empty second argument is nper. Running the call raises an ArgumentException
            // whose message names that parameter.
            var error = Assert.Throws<ArgumentException>(() => CompileTests.Run("PMT(0.01,,1000,,)"));
            Assert.Contains("nper", error.Message);
        }
    }
}
