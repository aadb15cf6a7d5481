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
