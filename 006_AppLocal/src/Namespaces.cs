// Namespaces that using-directives name but that hold no type in this program.
// Supabase.Gotrue and Azure.ResourceManager.AppService are packages not served here; no type of theirs is used.
// An empty namespace is not written into an assembly's metadata, so the Contracts.* ones below are declared
// here, in the assembly whose usings name them, rather than in Contracts.Dto / Contracts.Domain.

namespace App.Local.Clients { }
namespace App.Local.Engines.CodeChange { }
namespace App.Local.Engines.Executors { }
namespace App.Local.Engines.Git { }
namespace App.Local.HttpClients.Azure { }
namespace App.Local.Managers.Abstractions { }
namespace App.Local.Managers.Shared { }
namespace App.Local.Models.CodeChange { }
namespace App.Local.Models.EnvironmentDeployment { }
namespace App.Local.Models.Projects { }
namespace App.Local.Models.Versions { }
namespace App.Local.Requests { }
namespace App.Local.Serialization { }
namespace App.Local.Serialization.Converters { }
namespace App.Local.Services { }
namespace App.Local.Services.EventHandlers { }
namespace App.Local.Services.ProjectReporting { }
namespace App.Local.Services.Repository { }
namespace App.Local.Services.StateProviders { }
namespace App.Local.Services.Vault { }
namespace App.Local.Settings { }
namespace App.Local.Utilities.Extensions { }
namespace App.Local.Utilities.Guards { }
namespace App.Local.Workers { }
namespace Supabase.Gotrue { }
namespace Azure.ResourceManager.AppService { }
namespace Azure.ResourceManager.AppService.Models { }
namespace Contracts.Domain.Core.Interfaces { }
namespace Contracts.Domain.CoreContext.Interfaces { }
namespace Contracts.Domain.ProjectManager.Interfaces { }
namespace Contracts.Domain.TaskManager { }
namespace Contracts.Dto.CodeChange { }
namespace Contracts.Dto.Credentials { }
namespace Contracts.Dto.Developers { }
namespace Contracts.Dto.Donations { }
namespace Contracts.Dto.Supabase { }
namespace Contracts.Dto.ZensaVexCloud { }
namespace Contracts.Utility { }
namespace App.Local.Entities { }
namespace Contracts.Domain.Logic.PackageAnalysis { }
namespace Contracts.Domain.Logic.PackageJson { }
namespace Contracts.Domain.Logic.Startup { }
namespace Contracts.Dto.DataTransfer { }
namespace Contracts.Dto.Deployment { }
namespace Contracts.Dto.Enums { }
namespace Contracts.Dto.Interfaces { }
namespace Contracts.Domain.Localization { }
namespace App.ServiceInvoker.Exceptions { }
