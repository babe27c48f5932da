namespace NetLens.Filtering;

/// <summary>A display filter that can't be read; Position is the zero-based index of the character at fault.</summary>
public sealed class FilterException(string message, int position) : System.Exception(message)
{
    public int Position { get; } = position;
}
