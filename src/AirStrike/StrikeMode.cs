namespace AirStrike;

/// <summary>
/// What the horn calls. Aim cycles the modes in this order, and the value goes over the network as
/// an int.
/// </summary>
internal enum StrikeMode
{
    Bombs,
    Napalm,
    Valkyries,
}
