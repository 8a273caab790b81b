namespace VallaVo.Manager;

/// <summary>
/// One read of the plant hub (plant.hubUrl): whether it answered with a fleet state document
/// (<see cref="HubStateDoc"/>), why not, and when the hub was last reached.
/// </summary>
public sealed class PlantReading
{
    public bool Ok { get; init; }
    public string Error { get; init; } = "";
    /// <summary>When the hub last answered; a failed read keeps the earlier contact.</summary>
    public DateTime? LastContact { get; set; }

    public static PlantReading Parse(string body, DateTime now, DateTime? lastContact)
    {
        var doc = HubStateDoc.Parse(body);
        return new PlantReading { Ok = doc.Ok, Error = doc.Error ?? "", LastContact = doc.Ok ? now : lastContact };
    }

    public static PlantReading Failed(string why, DateTime now, DateTime? lastContact)
        => new() { Ok = false, Error = why, LastContact = lastContact };
}
