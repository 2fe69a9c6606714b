/*
 * Checks inclusive bounds, so 5.IsInRange(1, 5) is true.
 */
namespace Renlerio.CalcEngine.Extensions
{
    internal static class IntExtensions
    {
        public static bool IsInRange (this int n, int rangeMin, int rangeMax) => (n >= rangeMin) && (n <= rangeMax);
    }
}
