enum GroupFlags
{
    luxGROUP_NO_COLLAPSE = 0x01,
    luxGROUP_EXPANDED = 0x02,
    luxGROUP_MERGED_GROUP = 0x04, // Merged with parent group.
    luxGROUP_MERGED_PARTS = 0x08, // At least one part in this group has been merged together.
    luxGROUP_HAS_ANIMATION = 0x10,
    luxGROUP_UPDATE_MODE = 0x20, // Update the group if contents changed.
    luxGROUP_UPDATE_TRANSFORM_MODE = 0x40, // Update the group if the transform changed.
    luxGROUP_UPDATE_MERGE = 0x80, // Update the group if the merging changed.
    luxGROUP_LOCAL_TRANSFORM_TEXTURE = 0x100, // Apply group transform to textures in group.
    luxGROUP_KEEP_EMPTY = 0x200, // Do not remove empty group even if they are set not to be saved.
    /// <summary>
    /// In the live link this lets a resent body replace its old parts.
    /// </summary>
    luxGROUP_REMOVE_UNUSED_OBJECTS = 0x400, // Remove objects in group that ware not processed when group was loaded.
    luxGROUP_DELETED = 0x800,
    luxGROUP_LOCKED = 0x1000,
    luxGROUP_PROCESSED = 0x2000, // If processed it won't be saved.
    luxGROUP_HIDDEN = 0x4000, // If hidden it won't be saved. Runtime only.
    /// <summary>
    /// Set on document and layer groups so that deleted or hidden content disappears from the
    /// renderer.
    /// </summary>
    luxGROUP_REMOVE_UNUSED_GROUPS = 0x8000, // Remove groups in this group that ware not processed when group was loaded.
    /// <summary>
    /// Marks each object group that is resent as its own body.
    /// </summary>
    luxGROUP_BODY = 0x10000, // This group is a separate body instance.
    luxGROUP_SCENE_SET = 0x00020000, // This group is a scene set.
    luxGROUP_HAS_CENTER = 0x00040000, // This group has a center coordinate in 5th matrix column.
    luxGROUP_HIDDEN_SCENE_SET = 0x00080000, // This group is in a hidden scene set.
    
}
