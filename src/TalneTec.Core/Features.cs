namespace TalneTec.Core;

/// <summary>Feature flags & shared constants.</summary>
public static class Features
{
    /// <summary>Lịch tắt TiVi tự động.</summary>
    public static bool ScheduleEnabled = false;

    /// <summary>Tối đa số phút mở thêm.</summary>
    public const int MaxExtraMinutes = 180;
}
