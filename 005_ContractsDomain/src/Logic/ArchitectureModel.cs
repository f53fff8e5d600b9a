/*
 * Holds the services of a code base, each with its managers, engines, accessors and utilities,
 * together with global contracts, enums and front-end views, stores and components, and renders
 * all of it as a plain-text outline. BuildArchitectureOverview walks Services in the dictionary's
 * enumeration order and writes a SERVICE header with indented sections for its non-empty lists. It
 * then appends the global sections in a fixed order: contracts, enums, views, stores, components.
 */
using Contracts.Domain.Database;
using Contracts.Domain.Enums;
using Contracts.Domain.Logic.CodeSystemContext;
using System.Text;

namespace Contracts.Domain.Logic;

public class ArchitectureModel
{
    /// <summary>
    /// Service names match without regard to case, so "Billing" and "billing" address the same
    /// entry, as long as the dictionary is not replaced through the setter with one that uses
    /// another comparer.
    /// </summary>
    public Dictionary<string, ServiceArchitecture> Services { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public List<Contract> Contracts { get; set; } = new();
    public List<Enum> Enums { get; set; } = new();

    public List<View> Views { get; set; } = new();
    public List<Component> Components { get; set; } = new();
    public List<Store> Stores { get; set; } = new();

    /// <summary>
    /// Each entry becomes one line with its name. For the four service roles, an indented Summary
    /// line follows only when the summary is non-empty. Each service and each global section ends
    /// with a blank line, and a model with nothing in it returns an empty string.
    /// </summary>
    public string BuildArchitectureOverview()
    {
        StringBuilder sb = new();

        foreach ((string serviceName, ServiceArchitecture service) in Services)
        {
            sb.AppendLine($"SERVICE: {serviceName}");

            if (service.Managers.Any())
            {
                sb.AppendLine("  MANAGERS:");
                foreach (Manager manager in service.Managers)
                {
                    // Class must be set on every role element, since its Name is read here without
                    // a null check.
                    sb.AppendLine($"    - {manager.Class.Name}");
                    if (!string.IsNullOrEmpty(manager.Summary))
                        sb.AppendLine($"      Summary: {manager.Summary}");
                }
            }

            if (service.Engines.Any())
            {
                sb.AppendLine("  ENGINES:");
                foreach (Engine engine in service.Engines)
                {
                    sb.AppendLine($"    - {engine.Class.Name}");
                    if (!string.IsNullOrEmpty(engine.Summary))
                        sb.AppendLine($"      Summary: {engine.Summary}");
                }
            }

            if (service.Accessors.Any())
            {
                sb.AppendLine("  ACCESSORS:");
                foreach (Accessor accessor in service.Accessors)
                {
                    sb.AppendLine($"    - {accessor.Class.Name}");
                    if (!string.IsNullOrEmpty(accessor.Summary))
                        sb.AppendLine($"      Summary: {accessor.Summary}");
                }
            }

            if (service.Utilities.Any())
            {
                sb.AppendLine("  UTILITIES:");
                foreach (Utility utility in service.Utilities)
                {
                    sb.AppendLine($"    - {utility.Class.Name}");
                    if (!string.IsNullOrEmpty(utility.Summary))
                        sb.AppendLine($"      Summary: {utility.Summary}");
                }
            }

            sb.AppendLine();
        }

        if (this.Contracts.Any())
        {
            sb.AppendLine("GLOBAL CONTRACTS:");
            // Contracts of kind Dto are skipped, but the header test above counts all contracts. A
            // list holding only DTOs therefore yields the header and a blank line alone.
            foreach (Contract contract in this.Contracts.Where(c => c.Kind != ContractKind.Dto))
                sb.AppendLine($"  - [{contract.Kind}] {contract.Class.Name}");
            sb.AppendLine();
        }

        if (this.Enums.Any())
        {
            sb.AppendLine("ENUMS:");
            foreach (Enum e in this.Enums)
                sb.AppendLine($"  - {e.Name}");
            sb.AppendLine();
        }

        if (this.Views.Any())
        {
            sb.AppendLine("FRONT-END VIEWS:");
            foreach (View v in this.Views)
                sb.AppendLine($"  - {v.Name}");
            sb.AppendLine();
        }

        if (this.Stores.Any())
        {
            sb.AppendLine("FRONT-END STORES:");
            foreach (Store s in this.Stores)
                sb.AppendLine($"  - {s.Name}");
            sb.AppendLine();
        }

        if (this.Components.Any())
        {
            sb.AppendLine("FRONT-END COMPONENTS:");
            foreach (Component c in this.Components)
                sb.AppendLine($"  - {c.Name}");
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
