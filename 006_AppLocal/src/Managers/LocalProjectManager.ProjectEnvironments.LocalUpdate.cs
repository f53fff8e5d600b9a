using System.Net.Http;
using System.Text.Json;
using App.Local.Accessors;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Azure;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Contracts.Domain.Exceptions;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Dto.Supabase;
using Contracts.Domain.Enums;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
    
}
