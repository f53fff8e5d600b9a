namespace App.Local.Engines;

/// <summary>
/// A route a design app declares, with the page file that declares it.
/// </summary>
public sealed record DetectedRoute(
    string Key,
    string Route,
    string PageFile,
    string SuggestedName,
    bool HasParameters);

/// <summary>
/// A screen the design app renders, keyed by its page file, with the files it claims.
/// </summary>
public sealed record DetectedScreen(
    string Key,
    string Route,
    string PageFile,
    string SuggestedName,
    bool IsLookAndLayout,
    IReadOnlyList<string> Files);

/// <summary>
/// The screen and route inventory of a design app.
/// </summary>
public sealed record DesignScreenDetectionResult(
    bool UsesHashRouter,
    IReadOnlyList<DetectedRoute> Routes,
    IReadOnlyList<DetectedScreen> Screens);
