/*
 * Defines the product's version, model name, tagline and window title as compile-time string
 * constants.
 */
namespace Vwp19Control
{
    /// <summary>Central product identity.</summary>
    public static class AppInfo
    {
        public const string Version = "3.2.4";
        public const string Model = "BG-UHD-VWP19";
        public const string Tagline = "4K UHD Advanced Multi Input Video Wall Processor";
        public const string Title = "BG-UHD-VWP19 Control";
    }
}
