using GALRALIX.Connector.Admin.Pages.Setup;
using Microsoft.AspNetCore.Razor.Hosting;

// These pages exist only as their generated classes; registering them here is what lets Razor
// Pages find and route them, as it does for the pages compiled from .cshtml files.
[assembly: RazorCompiledItem(typeof(Pages_Setup_License), "mvc.1.0.razor-page", "/Pages/Setup/License.cshtml")]
[assembly: RazorCompiledItem(typeof(Pages_Setup_Phc), "mvc.1.0.razor-page", "/Pages/Setup/Phc.cshtml")]
[assembly: RazorCompiledItem(typeof(Pages_Setup_PhotoSuppliers), "mvc.1.0.razor-page", "/Pages/Setup/PhotoSuppliers.cshtml")]
[assembly: RazorCompiledItem(typeof(Pages_Setup_Publication), "mvc.1.0.razor-page", "/Pages/Setup/Publication.cshtml")]
[assembly: RazorCompiledItem(typeof(Pages_Setup_RemoteMonitor), "mvc.1.0.razor-page", "/Pages/Setup/RemoteMonitor.cshtml")]
