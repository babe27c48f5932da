using System.Collections.Generic;
using NetLens.Infrastructure;

namespace NetLens.Decoding;

/// <summary>
/// One node in the protocol tree: a layer, section, or field. Offset/Length
/// tie the node back to the byte view.
/// </summary>
public sealed class FieldNode : ObservableObject
{
    public FieldNode(string name, string value, int offset, int length, string explanation = "")
    {
        Name = name;
        Value = value;
        Offset = offset;
        // Negative lengths become 0, and a zero-length node covers no bytes of its own.
        Length = System.Math.Max(0, length);
        Explanation = explanation;
    }

    public string Name { get; }
    public string Value { get; }
    /// <summary>
    /// Offset 14 with Length 20 shows as "byte 14–33" in RangeText.
    /// </summary>
    public int Offset { get; }
    public int Length { get; internal set; }
    public string Explanation { get; }

    /// <summary>A protocol-layer row (ETH, IPv4, TCP…) — drives the "layer" treatment.</summary>
    public bool IsLayer { get; init; }

    /// <summary>A display-filter expression this node matches, or null if it can't be expressed.</summary>
    public string? FilterExpr { get; set; }

    /// <summary>Sets the display-filter expression and returns this node for chaining.</summary>
    public FieldNode WithFilter(string expr)
    {
        FilterExpr = expr;
        return this;
    }

    /// <summary>True when the node is flagged as erroneous.</summary>
    public bool HasError { get; init; }

    /// <summary>The node this one is nested under (null for a top-level layer).</summary>
    public FieldNode? Parent { get; private set; }

    public List<FieldNode> Children { get; } = new();

    /// <summary>
    /// Returns the child rather than this, so further fields can be nested under it.
    /// </summary>
    public FieldNode Add(FieldNode child)
    {
        child.Parent = this;
        Children.Add(child);
        return child;
    }

    public FieldNode Add(string name, string value, int offset, int length, string explanation = "") =>
        Add(new FieldNode(name, value, offset, length, explanation));

    // Row text: "Name: Value" or just "Name" for grouping rows.
    public string Text => Value.Length > 0 ? $"{Name}: {Value}" : Name;

    public bool HasExplanation => Explanation.Length > 0;

    // Inclusive byte range for the footer ("byte 0–13").
    public string RangeText => Length switch
    {
        0 => "",
        1 => $"byte {Offset}",
        _ => $"byte {Offset}–{Offset + Length - 1}",
    };

    private bool _isExpanded;
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }

    private bool _isSelected;
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>
    /// Deepest node covering a byte offset. Returns null if nothing covers it.
    /// </summary>
    public FieldNode? Find(int offset)
    {
        // A zero-length node does not limit the search. Every offset is passed on to its children,
        // and the node itself is never returned.
        if (Length > 0 && (offset < Offset || offset >= Offset + Length)) return null;
        // Children are tried in order, so when siblings overlap the first match wins. The
        // recursion makes the hit the deepest covering node.
        foreach (var child in Children)
        {
            var hit = child.Find(offset);
            if (hit != null) return hit;
        }
        return Length > 0 ? this : null;
    }
}
