// Stand-in for Microsoft Project's primary interop assembly, which NuGet does not serve and
// which needs Project itself. It holds only what pculib uses: the Application interface and
// the ApplicationClass that launchProjectViaNew creates. On Windows the real interop assembly
// takes its place.
namespace Microsoft.Office.Interop.MSProject
{
    public interface Application
    {
    }

    public class ApplicationClass : Application
    {
    }
}
