/*
 * Plain data for modes: an entry with an optional level, and an editable draft made of a group
 * value, a name and one level per screen.
 */
using System.Collections.Generic;

namespace XtremLight.ViewModels;

public sealed record ModeEntry(
    string Id,
    string Name,
    string Glyph,
    int? Level,
    bool IsUser = false);

public sealed class ModeDraft
{
    public int Group { get; init; }
    public string Name { get; init; } = "";
    public List<ModeScreenDraft> Screens { get; init; } = [];
}

public sealed class ModeScreenDraft
{
    public required string Id { get; init; }
    public required string Title { get; init; }
    public int Level { get; init; }
}
