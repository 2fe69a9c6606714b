/*
 * Lets string, double and bool values become Optional values through an extension call, each using
 * Optional<T>.ToOptional.
 */
using System;

namespace Renlerio.CalcEngine.Extensions
{
    public static class ExtentionsForOptional
    {
        public static Optional<String> Optional(this String value) => Optional<String>.ToOptional(value);
        public static Optional<Double> Optional(this Double value) => Optional<Double>.ToOptional(value);
        public static Optional<Boolean> Optional(this Boolean value) => Optional<Boolean>.ToOptional(value);
    }
}
