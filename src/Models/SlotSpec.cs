namespace SpEngine.Models;

/// <summary>One weapon slot paired with the source file chosen for it and the edits to apply.</summary>
public sealed record SlotSpec(WeaponSlot Slot, string SourcePath, EditSettings Edit);
