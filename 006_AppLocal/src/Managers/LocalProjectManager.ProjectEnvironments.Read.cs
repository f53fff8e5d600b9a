using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Text.Json;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Azure;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.Supabase;
using Contracts.Domain.Enums;
using Serilog;
using Supabase.Gotrue;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
}
