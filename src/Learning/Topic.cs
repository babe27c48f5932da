/*
 * Groups a learning topic's text, term and filter pairs, optional example and diagram flag.
 */
namespace NetLens.Learning;

/// <summary>
/// Callers may omit Example and LayerDiagram, which then default to null and false.
/// </summary>
public sealed record Topic(string Id, string Group, string Title, string Summary,
    string[] Paragraphs, (string Term, string Text)[] Terms,
    (string Filter, string Text)[] Filters, string? Example = null, bool LayerDiagram = false);
