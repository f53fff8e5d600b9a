namespace App.Local.Utilities;

public static class ProjectPathHelper
{
    /// <summary>
    /// The folder that holds every local project: ~/rIDE/Projects.
    /// </summary>
    public static string GetProjectsRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "rIDE", "Projects");

    public static string GetProjectRoot(string projectName) => Path.Combine(GetProjectsRoot(), projectName);
}
