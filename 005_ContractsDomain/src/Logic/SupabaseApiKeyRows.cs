namespace Contracts.Domain.Logic;

/// <summary>
/// Named back-end config keys for Supabase's two API keys. API-key selection stays in YAML;
/// management tokens are user/account-level service credentials and live in Settings.
/// </summary>
public static class SupabaseApiKeyRows
{
	/// <summary>Browser/mobile safe key. Named <c>default</c> by older command-centre projects.</summary>
	public const string PublishableKey = "SupabasePublishableKey";

	/// <summary>Server-only privileged key used by .NET workers.</summary>
	public const string SecretKey = "SupabaseSecretKey";

	/// <summary>True when the key is absent or its secret reference is missing. A legacy <c>default</c> anon JWT exists but is blocked by RLS for authenticated users; the wizard still requires a Publishable <c>sb_publishable_…</c> key to continue.</summary>
	public static bool NeedsValue(bool exists, string? value, bool isSecret, Guid? secretId) => exists
		? isSecret ? !secretId.HasValue || secretId.GetValueOrDefault() == Guid.Empty
			: string.IsNullOrWhiteSpace(value) || string.Equals(value.Trim(), "default", StringComparison.OrdinalIgnoreCase) // Mirrors GitOperationsService / DefaultConfig: blank metadata rows can persist as 'default' and still need a real Publishable sb_publishable_… key.
		: true;

	/// <summary>
	/// A missing row always needs a value; a row with no IsSecret flag is treated as not secret.
	/// </summary>
	public static bool NeedsValue(ConfigValue? row) => NeedsValue(row != null, row?.Value, row?.IsSecret ?? false, row?.SecretId);

	/// <summary>
	/// Matches the name exactly and case-sensitively and only among back-end rows; a null list
	/// gives null.
	/// </summary>
	public static ConfigValue? Find(IEnumerable<ConfigValue>? rows, string name) =>
		rows?.FirstOrDefault(row => row.Name == name && row.Type == Enums.ConfigType.BackEnd);
}
