namespace ObtaRel.StationManager.Shared.Models;

public class AppSetting
{
    public string Key { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
