/*
 * Two theme modes; Dark is the zero default value.
 */
namespace Contracts.Domain.Enums;

public enum ThemeMode
{
    Dark,
    Light
}
