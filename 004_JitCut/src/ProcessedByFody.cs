/// <summary>
/// Holds two internal string constants recording a Fody version and a Costura value.
/// </summary>
internal class ProcessedByFody
{
    internal const string FodyVersion = "2.0.7";
    internal const string Costura = "0.0.0.0";
}
