/*
 * What the picker shows for the station aimed at: its type token and its inputs, in display order.
 */
using System.Collections.Generic;

namespace ValheimMods.Common.InputSelection
{
    public sealed record InputPreviewSnapshot(object Station, string StationType, IReadOnlyList<InputPreviewItem> Items);
}
