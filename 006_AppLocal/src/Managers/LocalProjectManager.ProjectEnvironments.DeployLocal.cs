namespace App.Local.Managers;

public partial class LocalProjectManager;
