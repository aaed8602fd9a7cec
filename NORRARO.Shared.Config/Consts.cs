namespace NORRARO.Shared.Config
{
    public static class Consts
    {
        /// <summary>
        /// Extra entropy for the data the client protects per machine; it must never change, or
        /// files written earlier can no longer be read.
        /// </summary>
        public static readonly byte[] Entropy =
        {
            0x70, 0x6A, 0x3B, 0x9D, 0x17, 0x9F, 0xE1, 0x6D, 0x0F, 0x6E, 0x61, 0xFD, 0x63, 0x5F, 0x29, 0x70
        };
    }
}
