namespace ObbeTra.UI;

/// <summary>
/// أنواع زر الهوية الموحّد.
/// </summary>
public enum ObdanorButtonVariant { Primary, Outline, Ghost, Danger, Accent }
