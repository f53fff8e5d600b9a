namespace Contracts.Domain.Database.CoreContext
{
}
