namespace SoftwareCommon.Models.Core;

/// <summary>
/// The identity of a task, a task result or a buffer. Derived records compare by value, so two
/// tasks built from equal inputs have equal ids and share one result; the ids are the keys of the
/// memory manager's data and of the orchestrator's results.
/// </summary>
public abstract record BaseUniqueId;
