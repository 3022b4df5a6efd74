/*
 * Five selector modes: color images, icons, all images, fonts, or everything.
 */
using EvriNor.ConfigProvider;

namespace EvriNor.Views
{
    public enum AssetSelectorMode
    {
        ColorImages,
        Icons,
        AllImages,
        Fonts,
        All
    }
}
