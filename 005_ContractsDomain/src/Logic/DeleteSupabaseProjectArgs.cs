/*
 * Names the user and the Supabase project reference to delete.
 */
namespace Contracts.Domain.Logic;

public class DeleteSupabaseProjectArgs
{
    public Guid UserId { get; set; }
    public string ProjectRef { get; set; } = string.Empty;

}
