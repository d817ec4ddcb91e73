/*
 * Breadcrumb entries hold a display name and device unique name; search results use a subclass
 * adding nothing.
 */
namespace MediaController.ViewModels
{
    public class BreadCrumbViewModel
    {
        public string Name
        {
            get;
            set;
        }
        
        public string UniqueDeviceName
        {
            get;
            set;
        }
    }
        


    public class SearchResultBreadCrumbViewModel : BreadCrumbViewModel
    {
    }
}
