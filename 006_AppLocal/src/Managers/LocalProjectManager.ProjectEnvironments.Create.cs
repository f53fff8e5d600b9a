using System.Net.Http;
using System.Text.Json;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Contracts.Domain.Enums;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Supabase.Gotrue;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
}
