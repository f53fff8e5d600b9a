/*
 * Holds the Pat string, marked SensitiveData. It has no initializer, so it starts null.
 */
using Contracts.Domain.Logic;

namespace Contracts.Dto
{
    public class SupabasePatDto
    {
        [SensitiveData]
        public string Pat { get; set; }
    }
}
