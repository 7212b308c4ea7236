/*
 * Plain holder for an upgrade's description, download URL and numeric type.
 */
namespace IxlaNia.http
{
    public class UpgradeInfo
    {
        public string UpDesc { get; set; }
        public string UpUrl { get; set; }
        public int UpType { get; set; }
    }
}
