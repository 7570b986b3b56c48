namespace SymeBex.Helpers
{
    public static class Numbers
    {
        /// <summary>
        /// Bytes in gigabytes of 1024^3 bytes.
        /// </summary>
        public static double BytesToGB(long bytes)
        {
            return bytes / (1024d * 1024d * 1024d);
        }

        /// <summary>
        /// Maps value from one range onto another: 50 in 0..100 onto 0..255 gives 127.5.
        /// </summary>
        public static double ConvertRange(double value, double fromMin, double fromMax, double toMin, double toMax)
        {
            return toMin + (value - fromMin) * (toMax - toMin) / (fromMax - fromMin);
        }
    }
}
