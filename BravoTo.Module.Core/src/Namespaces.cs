// Namespaces that files import but that hold no type the files use; declared so the imports resolve.
namespace BravoTo.Module.Core.ExtensionMethods { }
namespace BravoTo.Module.Core.Models.Configuration { }
namespace BravoTo.Module.Core.CollaborationTools.MicrosoftTeams.CloudAccess { }
namespace BravoTo.Module.Common.ExtensionMethods { }
namespace BravoTo.Module.Core.Api.Hybrid { }
namespace BravoTo.Module.Core.Messages { }
namespace BravoTo.Module.Core.Interfaces { }
namespace BravoTo.Module.Core.Extensions { }
namespace BravoTo.Module.Core.Models.CallModels { }
