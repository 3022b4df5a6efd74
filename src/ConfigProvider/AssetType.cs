/*
 * Byte-sized codes naming the kind of a stored asset, zero meaning free.
 */
namespace EvriNor.ConfigProvider
{
    public enum AssetType : byte
    {
        Free = 0,
        Image24Bit = 1,
        Image16Bit = 2,
        Image8Bit = 3,
        ImageBW1Bit = 4,
        AsciiFont = 5,
    }

}
