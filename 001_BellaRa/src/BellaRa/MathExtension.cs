/*
 * Squares a double by multiplication, callable as an extension.
 */
namespace BellaRa
{
    public static class MathExtension
    {
        public static double Pow2(this double n)
        {
            return n * n;
        }
    }
}
