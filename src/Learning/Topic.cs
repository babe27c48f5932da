namespace NetLens.Learning;

/// <summary>
/// Record equality compares the array members by reference, not contents.
/// </summary>
public sealed record Topic(string Id, string Group, string Title, string Summary,
    string[] Paragraphs, (string Term, string Definition)[] Terms,
    (string Pattern, string Result)[] Filters, string? Example = null, bool LayerDiagram = false);
