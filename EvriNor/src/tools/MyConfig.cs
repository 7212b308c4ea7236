/*
 * Holds the fixed brand, channel and version values sent with requests. It also keeps a line
 * setting in memory: SaveLineToTxt stores it, and ReadLineFromTxt returns it, or "" if none was
 * saved.
 */
using System;

namespace EvriNor.tools
{
    public class MyConfig
    {
        public static readonly string APP_BRAND="29";
        public static readonly string APP_BRAND_NAME="快连加速器";
        public static readonly string APP_CHANNEL="258";
        public static readonly string APP_VERSION_CODE="206";
        public static readonly string APP_VERSION_NAME = "2.0.6";

        public static String ReadLineFromTxt(){
            if(!String.IsNullOrEmpty(CONFIG_LINE_SOURCE)){
                return CONFIG_LINE_SOURCE;
            }
         
            return "";
        }
        /// <summary>
        /// Lives only as long as the process; no file is read or written.
        /// </summary>
        static  String CONFIG_LINE_SOURCE ="";

        public static  String UserSelectLine = ""; 
        public static void SaveLineToTxt(String str)
        {
            CONFIG_LINE_SOURCE = str;
        }
    }
}
