using Microsoft.AspNetCore.Razor.Hosting;

// The Razor-generated classes in AspNetCore/src, served as the compiled views of these paths.
[assembly: RazorCompiledItem(typeof(AspNetCore.Views_WebRtc_Index), "mvc.1.0.view", "/Views/WebRtc/Index.cshtml")]
[assembly: RazorCompiledItem(typeof(AspNetCore.Pages_Shared__MenuNav), "mvc.1.0.view", "/Pages/Shared/_MenuNav.cshtml")]
