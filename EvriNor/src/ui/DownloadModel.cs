/*
 * Bundles one download's file name, HttpWebRequest and two-int progress callback.
 */
using System;
using System.Net;

namespace EvriNor.ui
{
    internal class DownloadModel
    {
        public string FileName { get; set; }
        public Action<int, int> DownAction { get; set; }
        public HttpWebRequest Req { get; set; }
    }
}
