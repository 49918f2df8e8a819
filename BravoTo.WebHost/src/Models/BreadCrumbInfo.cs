namespace BravoTo.WebHost.Models
{
    /// <summary>
    /// One step of a page's breadcrumb trail; the last step has no Path.
    /// </summary>
    public class BreadCrumbInfo
    {
        public string DisplayName { get; set; }
        public string Path { get; set; }
    }
}
