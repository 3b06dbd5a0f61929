using System.Runtime.Versioning;

namespace ObbeTra.UI;

/// <summary>Visual / functional variant of a screen button.</summary>
public enum ObdanorButtonVariant { Primary, Outline, Ghost, Danger, Accent }
