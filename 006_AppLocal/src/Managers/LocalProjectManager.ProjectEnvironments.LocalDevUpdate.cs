using System.Net.Http;
using System.Text.Json;
using App.Local.Accessors;
using App.Local.HttpClients.Azure;
using App.Local.Utilities;
using App.Local.Utilities.I18n;
using App.ServiceInvoker.Attributes;
using Azure;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.AppService;
using Azure.ResourceManager.AppService.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Storage;
using Contracts.Domain;
using Contracts.Dto;
using Contracts.Dto.Environments;
using Contracts.Domain.Exceptions;
using Contracts.Domain.Logic;

namespace App.Local.Managers;

public partial class LocalProjectManager
{
}
