namespace ObtaRel.StationManager.Shared.Models;

public class StationTagValue
{
    public string TagName { get; set; } = string.Empty;

    public string? Value { get; set; }
}
