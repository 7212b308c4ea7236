/*
 * Fixed values that requests built with GGBHttp send as brand_id, channel and version.
 */
namespace LannoFen
{
    public class MyConfig
    {
        public static readonly string APP_BRAND="31";
        public static readonly string APP_BRAND_NAME="星途加速器";
        public static readonly string APP_CHANNEL="301";
        public static readonly string APP_VERSION_CODE="105";
        public static readonly string APP_VERSION_NAME = "1.0.5";
    }
}
