/*
 * Encoder video codec; StreamInfo carries it to the phone as an integer.
 */
namespace NORRARO.Shared.Config.Vridge
{
    public enum EncoderCodec
    {
        H264 = 0,
        HEVC = 1
    }
}
