namespace App.Api;

public class AppConfiguration
{
    public string AppName { get; set; } = string.Empty;
}
