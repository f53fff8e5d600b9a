namespace Contracts.Domain.Enums;

public enum GreetingTone
{
    Friendly,
    Formal
}
